/*
 * A WinForms editor for one work item: it binds every field to a WorkItemDetailViewModel, which
 * holds all shared state and handles save, cancel, attachment removal and WhatsApp group creation.
 * The constructor builds the controls, then binds them to the view model, then applies tab order;
 * that order matters because every control field is null until InitializeComponent runs. When
 * navigation arrives, the view model loads the parameter first; only then does the view rebind its
 * lists, reload attachments and switch between the CA layout and the policy layout. Later
 * view-model notifications re-run the layout or rebuild the workflow list.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SELSAREN.Desktop.ViewModels;
using SELSAREN;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;

namespace SELSAREN.Desktop.Views;

public class WorkItemDetailView : UserControl, INavigationAware, IDefaultActionView, ICancelActionView,
    IKeyboardCommandsView
{
    /// <summary>
    /// The only source of data and commands; the view keeps no copy of field values beyond what the
    /// bindings push.
    /// </summary>
    private readonly WorkItemDetailViewModel _viewModel;

    private System.ComponentModel.IContainer components;
    private Label titleLabel;
    private Label clientSectionLabel;
    private Label filingSectionLabel;
    private Label scheduleSectionLabel;
    private Label remindersSectionLabel;
    private Label whatsAppSectionLabel;
    private Label documentsSectionLabel;
    /// <summary>
    /// Besides its hint text, this label's bottom edge decides where the action buttons go in a CA
    /// layout without attachments.
    /// </summary>
    private Label whatsAppHintLabel;
    private Label customerLabel;
    private ComboBox customerComboBox;
    private Label customerErrorLabel;
    private Label referenceNumberLabel;
    private TextBox referenceNumberTextBox;
    private Label referenceNumberErrorLabel;
    private Label planLabel;
    private TextBox planTextBox;
    /// <summary>
    /// Sits at the same point and size as planTextBox; ApplyModuleLayout shows just one of the two.
    /// </summary>
    private ComboBox filingTypeComboBox;
    private Label planErrorLabel;
    private Label amountLabel;
    private TextBox amountTextBox;
    private Label amountErrorLabel;
    private Label nextDueDateLabel;
    private DateTimePicker nextDueDatePicker;
    private Label nextDueDateErrorLabel;
    private CheckBox hasEndDateCheckBox;
    private DateTimePicker endDatePicker;
    private Label paymentFrequencyLabel;
    private ComboBox paymentFrequencyComboBox;
    private Label policyStatusLabel;
    private ComboBox policyStatusComboBox;
    private CheckBox hasPolicyStartDateCheckBox;
    private DateTimePicker policyStartDatePicker;
    private Label agentReferenceLabel;
    private TextBox agentReferenceTextBox;
    private Label workflowLabel;
    private ComboBox workflowComboBox;
    private Label firstTriggerLabel;
    private CheckBox triggerImmediatelyCheckBox;
    private Button saveButton;
    private Button cancelButton;
    private Label errorLabel;
    private ProgressBar busyProgressBar;
    private Label dayOfMonthLabel;
    private NumericUpDown dayOfMonthUpDown;
    private Label deadlineMonthLabel;
    private ComboBox deadlineMonthComboBox;
    private Label whatsAppGroupLabel;
    private TextBox whatsAppGroupTextBox;
    private Label attachmentsLabel;
    private ListBox attachmentsListBox;
    private Button openAttachmentButton;
    private Button showAttachmentButton;
    private Button removeAttachmentButton;
    private Button createWhatsAppGroupButton;

    public WorkItemDetailView(WorkItemDetailViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        // The ampersand makes the following letter an Alt-key mnemonic, so Alt+S and Alt+C press
        // these buttons.
        saveButton.Text = "&Save";
        cancelButton.Text = "&Cancel";
        WireViewModel();
        // Runs after the bindings are wired and again at the end of each layout pass, because
        // visibility and position change between passes.
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    /// <summary>
    /// The host gets the buttons themselves through these interfaces, so a click goes through the
    /// same handlers wired in WireViewModel.
    /// </summary>
    public IButtonControl DefaultAction => saveButton;
    public IButtonControl CancelAction => cancelButton;

    /// <summary>
    /// Save shortcuts are routed to saveButton, so they follow the same path as a mouse click.
    /// </summary>
    public bool TryProcessShortcut(Keys keyData) =>
        KeyboardCommands.TrySave(keyData, saveButton);

    public void OnNavigatedTo(object? parameter)
    {
        // The task is discarded, so navigation returns at once and the refresh below happens once
        // loading finishes.
        _ = ApplyParameterAsync(parameter);
    }

    /// <summary>
    /// Order matters: the view model must finish loading before the combo boxes, attachment list
    /// and layout read its properties, or they would show the previous item's data.
    /// </summary>
    private async Task ApplyParameterAsync(object? parameter)
    {
        await _viewModel.ApplyParameterAsync(parameter);
        RefreshComboDataSources();
        RefreshAttachmentsList();
        ApplyModuleLayout();
    }

    /// <summary>
    /// Two layouts share one set of controls: the CA layout shows filing type, day of month,
    /// optional deadline month and WhatsApp; the other shows plan name, amount and agent reference.
    /// </summary>
    private void ApplyModuleLayout()
    {
        var isCa = _viewModel.IsCaModule;
        amountLabel.Visible = !isCa;
        amountTextBox.Visible = !isCa;
        if (isCa)
        {
            amountErrorLabel.Visible = false;
        }

        filingSectionLabel.Text = isCa ? "Filing" : "Policy";
        dayOfMonthLabel.Visible = isCa;
        dayOfMonthUpDown.Visible = isCa;
        // Deadline month needs both the CA module and ShowMonthPicker; a CA item without a month
        // picker shows only the day of month.
        deadlineMonthLabel.Visible = isCa && _viewModel.ShowMonthPicker;
        deadlineMonthComboBox.Visible = isCa && _viewModel.ShowMonthPicker;

        whatsAppSectionLabel.Visible = isCa;
        whatsAppGroupLabel.Visible = isCa;
        whatsAppGroupTextBox.Visible = isCa;
        createWhatsAppGroupButton.Visible = isCa;
        whatsAppHintLabel.Visible = isCa;
        planTextBox.Visible = !isCa;
        filingTypeComboBox.Visible = isCa;

        ApplyAttachmentVisibility();
        hasPolicyStartDateCheckBox.Visible = _viewModel.ShowPolicyStartDate;
        policyStartDatePicker.Visible = _viewModel.ShowPolicyStartDate;
        hasEndDateCheckBox.Visible = _viewModel.ShowEndDate;
        endDatePicker.Visible = _viewModel.ShowEndDate;
        // In CA the next period date cannot be edited directly, while the other schedule inputs
        // follow IsScheduleEditable.
        nextDueDatePicker.Enabled = !isCa;
        paymentFrequencyComboBox.Enabled = _viewModel.IsScheduleEditable;
        dayOfMonthUpDown.Enabled = _viewModel.IsScheduleEditable;
        deadlineMonthComboBox.Enabled = _viewModel.IsScheduleEditable;
        policyStatusLabel.Visible = true;
        policyStatusComboBox.Visible = true;

        if (isCa)
        {
            nextDueDateLabel.Text = "Next period";
            paymentFrequencyLabel.Text = "Frequency";
            whatsAppGroupLabel.Text = "WhatsApp group";
            agentReferenceLabel.Visible = false;
            agentReferenceTextBox.Visible = false;
            // A CA item needs a status from the option list; a blank or unknown value is replaced
            // with "Active". This runs after RefreshComboDataSources in ApplyParameterAsync, so
            // any unknown status that method inserted into the combo is overwritten here for CA
            // items.
            if (string.IsNullOrWhiteSpace(_viewModel.PolicyStatus) ||
                !_viewModel.PolicyStatusOptions.Contains(_viewModel.PolicyStatus!))
            {
                // The PropertyChanged handler only relays out for IsCaModule, ShowMonthPicker and
                // IsScheduleEditable, so this assignment does not come back into this method
                // through it.
                _viewModel.PolicyStatus = "Active";
            }
        }
        else
        {
            agentReferenceLabel.Visible = true;
            agentReferenceTextBox.Visible = true;
        }

        LayoutActionButtons();
        WinFormsTabOrder.ApplyVisualOrder(this);
    }

    /// <summary>
    /// Save and Cancel, the error label and the busy bar move below whichever section is last. With
    /// attachments shown the list box starts at 782 and is 94 tall, so Bottom is 876 and y is 900;
    /// the error label then lands at 950 and the progress bar at 978.
    /// </summary>
    private void LayoutActionButtons()
    {
        int y;
        if (_viewModel.ShowAttachments)
        {
            y = attachmentsListBox.Bottom + 24;
        }
        else if (_viewModel.IsCaModule)
        {
            y = whatsAppHintLabel.Bottom + 24;
        }
        else
        {
            // The policy layout has no WhatsApp or documents section, so the buttons sit a fixed
            // 110 pixels under the Reminders heading to clear the workflow row beneath it.
            y = remindersSectionLabel.Bottom + 110;
        }

        saveButton.Location = new Point(24, y);
        cancelButton.Location = new Point(140, y);
        errorLabel.Location = new Point(24, y + 50);
        busyProgressBar.Location = new Point(24, y + 78);
    }

    /// <summary>
    /// Label texts come from the view model, so both modules can share these controls under
    /// different captions. Passing true as the fourth argument turns on formatting, which lets the
    /// binding convert between the control's value type and the property type, for example a date
    /// picker bound to a date property.
    /// </summary>
    private void WireViewModel()
    {
        titleLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.PageTitle), false,
            DataSourceUpdateMode.OnPropertyChanged);
        customerLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.CustomerLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        referenceNumberLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.ReferenceNumberLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        planLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.TitleLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        amountLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.AmountLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        nextDueDateLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.StartDateLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        hasEndDateCheckBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.EndDateLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        paymentFrequencyLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.PaymentFrequencyLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        policyStatusLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.PolicyStatusLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        hasPolicyStartDateCheckBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.PolicyStartDateLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        agentReferenceLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.AgentReferenceLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);
        workflowLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.WorkflowLabel), false,
            DataSourceUpdateMode.OnPropertyChanged);

        customerComboBox.DisplayMember = "Display";
        customerComboBox.ValueMember = "Id";
        // DisplayMember and ValueMember are set before DataSource so the first bind already shows
        // the Display text.
        customerComboBox.DataSource = _viewModel.Customers;
        customerComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(_viewModel.SelectedCustomer), true,
            DataSourceUpdateMode.OnPropertyChanged);
        referenceNumberTextBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.ReferenceNumber), false,
            DataSourceUpdateMode.OnPropertyChanged);
        referenceNumberTextBox.DataBindings.Add("ReadOnly", _viewModel, nameof(_viewModel.IsReferenceNumberReadOnly),
            false, DataSourceUpdateMode.OnPropertyChanged);
        planTextBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.Title), false,
            DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindVisible(planTextBox, _viewModel, () => _viewModel.ShowTitleTextBox,
            nameof(_viewModel.ShowTitleTextBox));
        filingTypeComboBox.DisplayMember = "Display";
        filingTypeComboBox.ValueMember = "Code";
        filingTypeComboBox.DataSource = _viewModel.FilingTypes;
        filingTypeComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(_viewModel.SelectedFilingType), true,
            DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindVisible(filingTypeComboBox, _viewModel, () => _viewModel.ShowFilingTypePicker,
            nameof(_viewModel.ShowFilingTypePicker));
        amountTextBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.AmountText), false,
            DataSourceUpdateMode.OnPropertyChanged);

        nextDueDatePicker.DataBindings.Add("Value", _viewModel, nameof(_viewModel.NextDueDate), true,
            DataSourceUpdateMode.OnPropertyChanged);
        hasEndDateCheckBox.DataBindings.Add("Checked", _viewModel, nameof(_viewModel.HasEndDate), false,
            DataSourceUpdateMode.OnPropertyChanged);
        endDatePicker.DataBindings.Add("Value", _viewModel, nameof(_viewModel.EndDate), true,
            DataSourceUpdateMode.OnPropertyChanged);
        endDatePicker.DataBindings.Add("Enabled", _viewModel, nameof(_viewModel.HasEndDate), false,
            DataSourceUpdateMode.OnPropertyChanged);
        // ToList binds a separate list, so changes made later to the options collection do not
        // reach this combo until it is rebound.
        paymentFrequencyComboBox.DataSource = _viewModel.PaymentFrequencyOptions.ToList();
        paymentFrequencyComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(_viewModel.PaymentFrequency), false,
            DataSourceUpdateMode.OnPropertyChanged);

        deadlineMonthComboBox.DisplayMember = "Label";
        deadlineMonthComboBox.ValueMember = "Value";
        deadlineMonthComboBox.DataSource = _viewModel.MonthOptions;
        // This combo binds SelectedValue rather than SelectedItem, so DefaultMonth holds the Value
        // member of the chosen month option.
        deadlineMonthComboBox.DataBindings.Add("SelectedValue", _viewModel, nameof(_viewModel.DefaultMonth), true,
            DataSourceUpdateMode.OnPropertyChanged);

        policyStatusComboBox.DataSource = _viewModel.PolicyStatusOptions.ToList();
        policyStatusComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(_viewModel.PolicyStatus), false,
            DataSourceUpdateMode.OnPropertyChanged);
        hasPolicyStartDateCheckBox.DataBindings.Add("Checked", _viewModel, nameof(_viewModel.HasPolicyStartDate), false,
            DataSourceUpdateMode.OnPropertyChanged);
        policyStartDatePicker.DataBindings.Add("Value", _viewModel, nameof(_viewModel.PolicyStartDate), true,
            DataSourceUpdateMode.OnPropertyChanged);
        policyStartDatePicker.DataBindings.Add("Enabled", _viewModel, nameof(_viewModel.HasPolicyStartDate), false,
            DataSourceUpdateMode.OnPropertyChanged);
        agentReferenceTextBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.AgentReference), false,
            DataSourceUpdateMode.OnPropertyChanged);
        dayOfMonthUpDown.DataBindings.Add("Value", _viewModel, nameof(_viewModel.DayOfMonth), true,
            DataSourceUpdateMode.OnPropertyChanged);
        whatsAppGroupTextBox.DataBindings.Add("Text", _viewModel, nameof(_viewModel.WhatsAppGroupId), false,
            DataSourceUpdateMode.OnPropertyChanged);
        attachmentsListBox.DataSource = _viewModel.Attachments;
        attachmentsListBox.DisplayMember = nameof(WorkItemAttachment.FileName);
        // The as cast leaves SelectedAttachment null when nothing is selected, and OpenAttachment
        // then does nothing.
        attachmentsListBox.SelectedIndexChanged += (_, _) =>
            _viewModel.SelectedAttachment = attachmentsListBox.SelectedItem as WorkItemAttachment;
        openAttachmentButton.Click += (_, _) => OpenAttachment(false);
        showAttachmentButton.Click += (_, _) => OpenAttachment(true);
        // The list is rebuilt only after the removal finishes, so it shows the view model's
        // attachments after the removal.
        removeAttachmentButton.Click += async (_, _) =>
        {
            await _viewModel.RemoveSelectedAttachmentAsync();
            RefreshAttachmentsList();
        };
        createWhatsAppGroupButton.Click += async (_, _) => await _viewModel.CreateWhatsAppGroupAsync();
        WinFormsViewBinding.BindVisible(attachmentsLabel, _viewModel, () => _viewModel.ShowAttachments,
            nameof(_viewModel.ShowAttachments));
        WinFormsViewBinding.BindVisible(attachmentsListBox, _viewModel, () => _viewModel.ShowAttachments,
            nameof(_viewModel.ShowAttachments));
        WinFormsViewBinding.BindVisible(openAttachmentButton, _viewModel, () => _viewModel.ShowAttachments,
            nameof(_viewModel.ShowAttachments));
        WinFormsViewBinding.BindVisible(showAttachmentButton, _viewModel, () => _viewModel.ShowAttachments,
            nameof(_viewModel.ShowAttachments));
        WinFormsViewBinding.BindVisible(removeAttachmentButton, _viewModel, () => _viewModel.ShowAttachments,
            nameof(_viewModel.ShowAttachments));

        workflowComboBox.DisplayMember = "Display";
        workflowComboBox.ValueMember = "Id";
        workflowComboBox.DataSource = _viewModel.Workflows;
        workflowComboBox.DataBindings.Add("SelectedItem", _viewModel, nameof(_viewModel.SelectedWorkflow), true,
            DataSourceUpdateMode.OnPropertyChanged);
        firstTriggerLabel.DataBindings.Add("Text", _viewModel, nameof(_viewModel.FirstTriggerDateText), false,
            DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindVisible(firstTriggerLabel, _viewModel, () => _viewModel.ShowFirstTriggerPreview,
            nameof(_viewModel.ShowFirstTriggerPreview));
        triggerImmediatelyCheckBox.DataBindings.Add("Checked", _viewModel, nameof(_viewModel.TriggerImmediately),
            false, DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindVisible(triggerImmediatelyCheckBox, _viewModel,
            () => _viewModel.CanTriggerImmediately, nameof(_viewModel.CanTriggerImmediately));
        triggerImmediatelyCheckBox.DataBindings.Add("Enabled", _viewModel, nameof(_viewModel.CanTriggerImmediately),
            false, DataSourceUpdateMode.OnPropertyChanged);

        WinFormsViewBinding.BindFieldErrorLabel(customerErrorLabel, _viewModel, () => _viewModel.CustomerError,
            nameof(_viewModel.CustomerError));
        WinFormsViewBinding.BindFieldErrorLabel(referenceNumberErrorLabel, _viewModel,
            () => _viewModel.ReferenceNumberError, nameof(_viewModel.ReferenceNumberError));
        // One label serves both the filing type combo and the plan text box; a non-null
        // FilingTypeError wins, and the label is visible when either error has non-blank text.
        WinFormsViewBinding.BindMessageLabel(planErrorLabel, _viewModel,
            () => _viewModel.FilingTypeError ?? _viewModel.TitleError,
            () => !string.IsNullOrWhiteSpace(_viewModel.FilingTypeError) ||
                  !string.IsNullOrWhiteSpace(_viewModel.TitleError),
            nameof(_viewModel.FilingTypeError), nameof(_viewModel.TitleError));
        WinFormsViewBinding.BindFieldErrorLabel(amountErrorLabel, _viewModel, () => _viewModel.AmountError,
            nameof(_viewModel.AmountError));
        WinFormsViewBinding.BindFieldErrorLabel(nextDueDateErrorLabel, _viewModel, () => _viewModel.NextDueDateError,
            nameof(_viewModel.NextDueDateError));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage, nameof(_viewModel.ErrorMessage), nameof(_viewModel.HasErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy,
            nameof(_viewModel.IsBusy));

        saveButton.Click += async (_, _) => await _viewModel.SaveCommand.ExecuteAsync(null);
        cancelButton.Click += (_, _) => _viewModel.CancelCommand.Execute(null);

        // This subscription is not removed in Dispose, so notifications can still arrive after the
        // control is gone.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(_viewModel.IsCaModule) or nameof(_viewModel.ShowMonthPicker) or
                nameof(_viewModel.IsScheduleEditable))
            {
                ApplyModuleLayout();
            }

            // The workflow combo is rebuilt whenever the filing type, the chosen workflow or the
            // workflow list changes, so its choices follow the filing type.
            if (e.PropertyName is nameof(_viewModel.SelectedFilingType) or nameof(_viewModel.SelectedWorkflow)
                or nameof(_viewModel.Workflows))
            {
                // Without this check, a late notification would write to a disposed combo box.
                if (IsDisposed)
                {
                    return;
                }

                // Clearing DataSource first forces a full rebind even when Workflows returns the
                // same list object. DisplayMember and ValueMember are set again before it is
                // reattached, and the selection is restored from the view model because rebinding
                // can move it.
                workflowComboBox.DataSource = null;
                workflowComboBox.DisplayMember = "Display";
                workflowComboBox.ValueMember = "Id";
                workflowComboBox.DataSource = _viewModel.Workflows;
                workflowComboBox.SelectedItem = _viewModel.SelectedWorkflow;
            }
        };
    }

    /// <summary>
    /// Every control in the documents section, not only those bound through BindVisible, follows
    /// ShowAttachments, and the buttons are placed again because their y depends on that flag.
    /// </summary>
    private void ApplyAttachmentVisibility()
    {
        var show = _viewModel.ShowAttachments;
        documentsSectionLabel.Visible = show;
        attachmentsLabel.Visible = show;
        attachmentsListBox.Visible = show;
        openAttachmentButton.Visible = show;
        showAttachmentButton.Visible = show;
        removeAttachmentButton.Visible = show;
        LayoutActionButtons();
    }

    /// <summary>
    /// Clearing and reattaching makes the list box pick up additions and removals in the view
    /// model's attachment list.
    /// </summary>
    private void RefreshAttachmentsList()
    {
        attachmentsListBox.DataSource = null;
        attachmentsListBox.DisplayMember = nameof(WorkItemAttachment.FileName);
        attachmentsListBox.DataSource = _viewModel.Attachments;
        ApplyAttachmentVisibility();
    }

    /// <summary>
    /// A null selection, a blank path or a file that no longer exists on disk does nothing.
    /// </summary>
    private void OpenAttachment(bool selectInExplorer)
    {
        var path = _viewModel.SelectedAttachment?.LocalPath;
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return;
        }

        // With shell execute, opening the path starts the application associated with its file
        // type; the explorer /select argument opens the containing folder with the file
        // highlighted, and the path is quoted in case it contains spaces.
        Process.Start(new ProcessStartInfo
        {
            FileName = selectInExplorer ? "explorer.exe" : path,
            Arguments = selectInExplorer ? $"/select,\"{path}\"" : string.Empty,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Each list combo is cleared, set up again and reattached so that collections the view model
    /// replaced or changed while loading are shown, then its selection is restored from the view
    /// model. Payment frequency is only selected when the value is already among the items.
    /// </summary>
    private void RefreshComboDataSources()
    {
        customerComboBox.DataSource = null;
        customerComboBox.DisplayMember = "Display";
        customerComboBox.ValueMember = "Id";
        customerComboBox.DataSource = _viewModel.Customers;
        customerComboBox.SelectedItem = _viewModel.SelectedCustomer;

        filingTypeComboBox.DataSource = null;
        filingTypeComboBox.DisplayMember = "Display";
        filingTypeComboBox.ValueMember = "Code";
        filingTypeComboBox.DataSource = _viewModel.FilingTypes;
        filingTypeComboBox.SelectedItem = _viewModel.SelectedFilingType;

        workflowComboBox.DataSource = null;
        workflowComboBox.DisplayMember = "Display";
        workflowComboBox.ValueMember = "Id";
        workflowComboBox.DataSource = _viewModel.Workflows;
        workflowComboBox.SelectedItem = _viewModel.SelectedWorkflow;

        if (!string.IsNullOrWhiteSpace(_viewModel.PaymentFrequency) &&
            paymentFrequencyComboBox.Items.Contains(_viewModel.PaymentFrequency))
        {
            paymentFrequencyComboBox.SelectedItem = _viewModel.PaymentFrequency;
        }

        if (!string.IsNullOrWhiteSpace(_viewModel.PolicyStatus) &&
            policyStatusComboBox.Items.Contains(_viewModel.PolicyStatus))
        {
            policyStatusComboBox.SelectedItem = _viewModel.PolicyStatus;
        }
        else if (!string.IsNullOrWhiteSpace(_viewModel.PolicyStatus))
        {
            var items = _viewModel.PolicyStatusOptions.ToList();
            if (!items.Contains(_viewModel.PolicyStatus!))
            {
                items.Insert(0, _viewModel.PolicyStatus!);
            }

            policyStatusComboBox.DataSource = items;
            policyStatusComboBox.SelectedItem = _viewModel.PolicyStatus;
        }
    }

    /// <summary>
    /// components is the designer container; disposing it, then the base, releases the child
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds every control at fixed pixel positions from a 24-pixel left margin, with headings
    /// grouping Client, Filing, Schedule, Reminders, WhatsApp and Documents. Layout is suspended
    /// while properties are set and resumed once at the end. The WhatsApp and documents controls
    /// start hidden until ApplyModuleLayout decides what to show. The day-of-month box only accepts
    /// values from 1 to 31. AutoScroll lets the 760 by 1000 surface scroll in a smaller host, and
    /// the controls are added to Controls in reverse of their visual order.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        titleLabel = new Label();
        clientSectionLabel = new Label();
        filingSectionLabel = new Label();
        scheduleSectionLabel = new Label();
        remindersSectionLabel = new Label();
        whatsAppSectionLabel = new Label();
        documentsSectionLabel = new Label();
        whatsAppHintLabel = new Label();
        customerLabel = new Label();
        customerComboBox = new ComboBox();
        customerErrorLabel = new Label();
        referenceNumberLabel = new Label();
        referenceNumberTextBox = new TextBox();
        referenceNumberErrorLabel = new Label();
        planLabel = new Label();
        planTextBox = new TextBox();
        filingTypeComboBox = new ComboBox();
        planErrorLabel = new Label();
        amountLabel = new Label();
        amountTextBox = new TextBox();
        amountErrorLabel = new Label();
        nextDueDateLabel = new Label();
        nextDueDatePicker = new DateTimePicker();
        nextDueDateErrorLabel = new Label();
        hasEndDateCheckBox = new CheckBox();
        endDatePicker = new DateTimePicker();
        paymentFrequencyLabel = new Label();
        paymentFrequencyComboBox = new ComboBox();
        policyStatusLabel = new Label();
        policyStatusComboBox = new ComboBox();
        hasPolicyStartDateCheckBox = new CheckBox();
        policyStartDatePicker = new DateTimePicker();
        agentReferenceLabel = new Label();
        agentReferenceTextBox = new TextBox();
        workflowLabel = new Label();
        workflowComboBox = new ComboBox();
        firstTriggerLabel = new Label();
        triggerImmediatelyCheckBox = new CheckBox();
        saveButton = new Button();
        cancelButton = new Button();
        errorLabel = new Label();
        busyProgressBar = new ProgressBar();
        dayOfMonthLabel = new Label();
        dayOfMonthUpDown = new NumericUpDown();
        deadlineMonthLabel = new Label();
        deadlineMonthComboBox = new ComboBox();
        whatsAppGroupLabel = new Label();
        whatsAppGroupTextBox = new TextBox();
        attachmentsLabel = new Label();
        attachmentsListBox = new ListBox();
        openAttachmentButton = new Button();
        showAttachmentButton = new Button();
        removeAttachmentButton = new Button();
        createWhatsAppGroupButton = new Button();
        SuspendLayout();

        titleLabel.Text = "Work item";
        titleLabel.Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(24, 16);

        clientSectionLabel.Text = "Client";
        clientSectionLabel.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        clientSectionLabel.ForeColor = Color.FromArgb(70, 70, 70);
        clientSectionLabel.AutoSize = true;
        clientSectionLabel.Location = new Point(24, 52);

        customerLabel.Text = "Customer";
        customerLabel.Location = new Point(24, 76);
        customerLabel.AutoSize = true;
        customerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        customerComboBox.Location = new Point(24, 98);
        customerComboBox.Size = new Size(360, 23);
        customerErrorLabel.ForeColor = Color.Firebrick;
        customerErrorLabel.Location = new Point(24, 124);
        customerErrorLabel.AutoSize = true;
        customerErrorLabel.Visible = false;

        referenceNumberLabel.Text = "Reference number";
        referenceNumberLabel.Location = new Point(24, 148);
        referenceNumberLabel.AutoSize = true;
        referenceNumberTextBox.Location = new Point(24, 170);
        referenceNumberTextBox.Size = new Size(220, 23);
        referenceNumberErrorLabel.ForeColor = Color.Firebrick;
        referenceNumberErrorLabel.Location = new Point(24, 196);
        referenceNumberErrorLabel.AutoSize = true;
        referenceNumberErrorLabel.Visible = false;

        filingSectionLabel.Text = "Filing";
        filingSectionLabel.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        filingSectionLabel.ForeColor = Color.FromArgb(70, 70, 70);
        filingSectionLabel.AutoSize = true;
        filingSectionLabel.Location = new Point(24, 224);

        planLabel.Text = "Plan name";
        planLabel.Location = new Point(24, 248);
        planLabel.AutoSize = true;
        planTextBox.Location = new Point(24, 270);
        planTextBox.Size = new Size(280, 23);
        filingTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        filingTypeComboBox.Location = new Point(24, 270);
        filingTypeComboBox.Size = new Size(280, 23);
        filingTypeComboBox.Visible = false;
        planErrorLabel.ForeColor = Color.Firebrick;
        planErrorLabel.Location = new Point(24, 296);
        planErrorLabel.AutoSize = true;
        planErrorLabel.Visible = false;

        policyStatusLabel.Text = "Status";
        policyStatusLabel.Location = new Point(320, 248);
        policyStatusLabel.AutoSize = true;
        policyStatusComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        policyStatusComboBox.Location = new Point(320, 270);
        policyStatusComboBox.Size = new Size(160, 23);

        amountLabel.Text = "Amount";
        amountLabel.Location = new Point(500, 248);
        amountLabel.AutoSize = true;
        amountTextBox.Location = new Point(500, 270);
        amountTextBox.Size = new Size(140, 23);
        amountErrorLabel.ForeColor = Color.Firebrick;
        amountErrorLabel.Location = new Point(500, 296);
        amountErrorLabel.AutoSize = true;
        amountErrorLabel.Visible = false;

        scheduleSectionLabel.Text = "Schedule";
        scheduleSectionLabel.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        scheduleSectionLabel.ForeColor = Color.FromArgb(70, 70, 70);
        scheduleSectionLabel.AutoSize = true;
        scheduleSectionLabel.Location = new Point(24, 328);

        nextDueDateLabel.Text = "Next due date";
        nextDueDateLabel.Location = new Point(24, 352);
        nextDueDateLabel.AutoSize = true;
        nextDueDatePicker.Format = DateTimePickerFormat.Short;
        nextDueDatePicker.Location = new Point(24, 374);
        nextDueDatePicker.Size = new Size(140, 23);
        nextDueDateErrorLabel.ForeColor = Color.Firebrick;
        nextDueDateErrorLabel.Location = new Point(24, 400);
        nextDueDateErrorLabel.AutoSize = true;
        nextDueDateErrorLabel.Visible = false;

        paymentFrequencyLabel.Text = "Payment frequency";
        paymentFrequencyLabel.Location = new Point(180, 352);
        paymentFrequencyLabel.AutoSize = true;
        paymentFrequencyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        paymentFrequencyComboBox.Location = new Point(180, 374);
        paymentFrequencyComboBox.Size = new Size(160, 23);

        dayOfMonthLabel.Text = "Day of month";
        dayOfMonthLabel.Location = new Point(360, 352);
        dayOfMonthLabel.AutoSize = true;
        dayOfMonthLabel.Visible = false;
        dayOfMonthUpDown.Location = new Point(360, 374);
        dayOfMonthUpDown.Minimum = 1;
        dayOfMonthUpDown.Maximum = 31;
        dayOfMonthUpDown.Width = 80;
        dayOfMonthUpDown.Visible = false;

        deadlineMonthLabel.Text = "Deadline month";
        deadlineMonthLabel.Location = new Point(460, 352);
        deadlineMonthLabel.AutoSize = true;
        deadlineMonthLabel.Visible = false;
        deadlineMonthComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        deadlineMonthComboBox.Location = new Point(460, 374);
        deadlineMonthComboBox.Size = new Size(140, 23);
        deadlineMonthComboBox.Visible = false;

        hasEndDateCheckBox.Text = "Maturity / end date";
        hasEndDateCheckBox.Location = new Point(24, 408);
        hasEndDateCheckBox.AutoSize = true;
        endDatePicker.Format = DateTimePickerFormat.Short;
        endDatePicker.Location = new Point(180, 406);
        endDatePicker.Size = new Size(140, 23);

        hasPolicyStartDateCheckBox.Text = "Start date";
        hasPolicyStartDateCheckBox.Location = new Point(340, 408);
        hasPolicyStartDateCheckBox.AutoSize = true;
        policyStartDatePicker.Format = DateTimePickerFormat.Short;
        policyStartDatePicker.Location = new Point(430, 406);
        policyStartDatePicker.Size = new Size(140, 23);

        agentReferenceLabel.Text = "Agent reference";
        agentReferenceLabel.Location = new Point(24, 448);
        agentReferenceLabel.AutoSize = true;
        agentReferenceTextBox.Location = new Point(24, 470);
        agentReferenceTextBox.Size = new Size(220, 23);

        remindersSectionLabel.Text = "Reminders";
        remindersSectionLabel.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        remindersSectionLabel.ForeColor = Color.FromArgb(70, 70, 70);
        remindersSectionLabel.AutoSize = true;
        remindersSectionLabel.Location = new Point(24, 512);

        workflowLabel.Text = "Reminder workflow";
        workflowLabel.Location = new Point(24, 536);
        workflowLabel.AutoSize = true;
        workflowComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        workflowComboBox.Location = new Point(24, 558);
        workflowComboBox.Size = new Size(360, 23);
        firstTriggerLabel.Text = "First reminder: —";
        firstTriggerLabel.Location = new Point(24, 592);
        firstTriggerLabel.AutoSize = true;
        firstTriggerLabel.ForeColor = SystemColors.GrayText;
        triggerImmediatelyCheckBox.Text = "Send first reminder today";
        triggerImmediatelyCheckBox.Location = new Point(260, 590);
        triggerImmediatelyCheckBox.AutoSize = true;

        whatsAppSectionLabel.Text = "WhatsApp";
        whatsAppSectionLabel.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        whatsAppSectionLabel.ForeColor = Color.FromArgb(70, 70, 70);
        whatsAppSectionLabel.AutoSize = true;
        whatsAppSectionLabel.Location = new Point(24, 628);
        whatsAppSectionLabel.Visible = false;
        whatsAppGroupLabel.Text = "WhatsApp group";
        whatsAppGroupLabel.Location = new Point(24, 652);
        whatsAppGroupLabel.AutoSize = true;
        whatsAppGroupLabel.Visible = false;
        whatsAppGroupTextBox.Location = new Point(24, 674);
        whatsAppGroupTextBox.Size = new Size(300, 23);
        whatsAppGroupTextBox.Visible = false;
        createWhatsAppGroupButton.Text = "Create group";
        createWhatsAppGroupButton.Location = new Point(336, 672);
        createWhatsAppGroupButton.Size = new Size(110, 28);
        createWhatsAppGroupButton.Visible = false;
        whatsAppHintLabel.Text = "One group per filing type. Clients reply here with documents.";
        whatsAppHintLabel.ForeColor = SystemColors.GrayText;
        whatsAppHintLabel.AutoSize = true;
        whatsAppHintLabel.Location = new Point(24, 704);
        whatsAppHintLabel.Visible = false;

        documentsSectionLabel.Text = "Documents";
        documentsSectionLabel.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        documentsSectionLabel.ForeColor = Color.FromArgb(70, 70, 70);
        documentsSectionLabel.AutoSize = true;
        documentsSectionLabel.Location = new Point(24, 736);
        documentsSectionLabel.Visible = false;
        attachmentsLabel.Text = "Files";
        attachmentsLabel.Location = new Point(24, 760);
        attachmentsLabel.AutoSize = true;
        attachmentsLabel.Visible = false;
        attachmentsListBox.Location = new Point(24, 782);
        attachmentsListBox.Size = new Size(516, 94);
        attachmentsListBox.DisplayMember = "FileName";
        attachmentsListBox.Visible = false;
        openAttachmentButton.Text = "Open";
        openAttachmentButton.Location = new Point(556, 782);
        openAttachmentButton.Visible = false;
        showAttachmentButton.Text = "Show in folder";
        showAttachmentButton.Location = new Point(556, 818);
        showAttachmentButton.Size = new Size(110, 30);
        showAttachmentButton.Visible = false;
        removeAttachmentButton.Text = "Remove";
        removeAttachmentButton.Location = new Point(556, 854);
        removeAttachmentButton.Size = new Size(110, 30);
        removeAttachmentButton.Visible = false;

        saveButton.Text = "Save";
        saveButton.Location = new Point(24, 900);
        saveButton.Size = new Size(100, 32);
        cancelButton.Text = "Cancel";
        cancelButton.Location = new Point(140, 900);
        cancelButton.Size = new Size(100, 32);
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(24, 944);
        errorLabel.AutoSize = true;
        errorLabel.Visible = false;
        busyProgressBar.Location = new Point(24, 972);
        busyProgressBar.Size = new Size(220, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        AutoScroll = true;
        Controls.AddRange(new Control[]
        {
            createWhatsAppGroupButton, removeAttachmentButton, showAttachmentButton, openAttachmentButton,
            attachmentsListBox, attachmentsLabel, documentsSectionLabel, whatsAppHintLabel, whatsAppGroupTextBox,
            whatsAppGroupLabel, whatsAppSectionLabel, deadlineMonthComboBox, deadlineMonthLabel, dayOfMonthUpDown,
            dayOfMonthLabel, busyProgressBar, errorLabel, cancelButton, saveButton, triggerImmediatelyCheckBox,
            firstTriggerLabel, workflowComboBox, workflowLabel, remindersSectionLabel, agentReferenceTextBox,
            agentReferenceLabel, policyStartDatePicker, hasPolicyStartDateCheckBox, endDatePicker,
            hasEndDateCheckBox, paymentFrequencyComboBox, paymentFrequencyLabel, nextDueDateErrorLabel,
            nextDueDatePicker, nextDueDateLabel, scheduleSectionLabel, amountErrorLabel, amountTextBox, amountLabel,
            policyStatusComboBox, policyStatusLabel, planErrorLabel, filingTypeComboBox, planTextBox, planLabel,
            filingSectionLabel, referenceNumberErrorLabel, referenceNumberTextBox, referenceNumberLabel,
            customerErrorLabel, customerComboBox, customerLabel, clientSectionLabel, titleLabel
        });
        Name = "WorkItemDetailView";
        Size = new Size(760, 1000);
        ResumeLayout(false);
        PerformLayout();
    }
}
