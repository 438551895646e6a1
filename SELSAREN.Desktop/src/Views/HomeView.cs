/*
 * Builds a WinForms home screen whose labels and buttons are driven by a HomeViewModel, showing
 * either a one-time send set of actions or a workflow set depending on the current mode. The
 * constructor creates the controls, then binds texts, visibility and button clicks to the view
 * model's properties and commands. The view model is initialized on Load and again on every
 * navigation. Mode radio clicks run the view model's select commands, and mode-related change
 * notifications flow back to re-sync the radios, re-pack the workflow button row and refresh the
 * default action.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public class HomeView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly HomeViewModel _viewModel;
    /// <summary>
    /// True only while ApplyModeChrome writes the radio states, so the CheckedChanged handlers
    /// ignore those programmatic changes and do not re-run a mode command.
    /// </summary>
    private bool _suppressModeEvents;

    private IContainer? components;
    private Panel contentPanel;
    private Label brandLabel;
    private Label welcomeLabel;
    private Label modeLabel;
    private RadioButton adHocModeRadio;
    private RadioButton workflowModeRadio;
    private Label pitchLabel;
    private Label monthCostSummaryLabel;
    private Button openCostDashboardButton;
    private Label summaryLabel;
    private Label nextTriggerLabel;
    private Label attentionLabel;
    private Label autoSendStatusLabel;
    private Button newSendButton;
    private Button openBatchesButton;
    private Button newWorkItemButton;
    private Button newFilingTypeButton;
    private Button openCustomersButton;
    private Button openWorkflowsButton;
    private Label statusLabel;
    private Label errorLabel;
    private ProgressBar busyProgressBar;

    public HomeView(HomeViewModel viewModel)
    {
        _viewModel = viewModel;
        // Must precede WireViewModel, which binds to the controls created here.
        InitializeComponent();
        WireViewModel();

        // Together with OnNavigatedTo, this means InitializeAsync can run more than once for the
        // same view.
        Load += async (_, _) => await _viewModel.InitializeAsync();
    }

    /// <summary>
    /// Read again through DefaultActionBinder.Apply whenever a mode-related property changes, so it
    /// follows the current mode.
    /// </summary>
    public IButtonControl? DefaultAction =>
        _viewModel.IsWorkflowMode ? newWorkItemButton : newSendButton;

    public void OnNavigatedTo(object? parameter)
    {
        // The task is discarded, so navigation returns before initialization finishes.
        _ = _viewModel.InitializeAsync();
    }

    private void WireViewModel()
    {
        brandLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.BrandText));
        welcomeLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.WelcomeText));
        pitchLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.PitchText));
        monthCostSummaryLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.MonthCostSummaryText));
        summaryLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.SummaryText));
        nextTriggerLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.NextTriggerText));
        attentionLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.AttentionText));
        autoSendStatusLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.AutoSendStatusText));
        statusLabel.DataBindings.Add(nameof(Label.Text), _viewModel, nameof(HomeViewModel.StatusText));

        newSendButton.Click += (_, _) => _viewModel.NewOneTimeSendCommand.Execute(null);
        openBatchesButton.Click += (_, _) => _viewModel.OpenOneTimeSendsCommand.Execute(null);
        newWorkItemButton.Click += (_, _) => _viewModel.NewWorkItemCommand.Execute(null);
        newFilingTypeButton.Click += (_, _) => _viewModel.NewFilingTypeCommand.Execute(null);
        openCustomersButton.Click += (_, _) => _viewModel.OpenCustomersCommand.Execute(null);
        openWorkflowsButton.Click += (_, _) => _viewModel.OpenWorkflowsCommand.Execute(null);
        openCostDashboardButton.Click += (_, _) => _viewModel.OpenCostDashboardCommand.Execute(null);
        newWorkItemButton.DataBindings.Add(nameof(Button.Text), _viewModel, nameof(HomeViewModel.NewWorkItemLabel));

        adHocModeRadio.CheckedChanged += (_, _) =>
        {
            // Switching radios raises CheckedChanged on both buttons. Only the newly checked one
            // gets past this guard, so one user switch runs exactly one command.
            if (_suppressModeEvents || !adHocModeRadio.Checked)
            {
                return;
            }

            // The returned task is not awaited.
            _viewModel.SelectAdHocModeCommand.ExecuteAsync(null);
        };
        workflowModeRadio.CheckedChanged += (_, _) =>
        {
            if (_suppressModeEvents || !workflowModeRadio.Checked)
            {
                return;
            }

            _viewModel.SelectWorkflowModeCommand.ExecuteAsync(null);
        };

        WinFormsViewBinding.BindMessageLabel(
            errorLabel,
            _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(HomeViewModel.ErrorMessage),
            nameof(HomeViewModel.HasErrorMessage));

        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(HomeViewModel.IsBusy));
        WinFormsViewBinding.BindVisible(newSendButton, _viewModel, () => _viewModel.IsAdHocMode, nameof(HomeViewModel.IsAdHocMode));
        WinFormsViewBinding.BindVisible(openBatchesButton, _viewModel, () => _viewModel.IsAdHocMode, nameof(HomeViewModel.IsAdHocMode));
        WinFormsViewBinding.BindVisible(autoSendStatusLabel, _viewModel, () => _viewModel.IsAdHocMode, nameof(HomeViewModel.IsAdHocMode));
        WinFormsViewBinding.BindVisible(newWorkItemButton, _viewModel, () => _viewModel.IsWorkflowMode, nameof(HomeViewModel.IsWorkflowMode));
        // Visible only when both conditions hold. Both property names are given because the
        // visibility depends on each of them.
        WinFormsViewBinding.BindVisible(
            newFilingTypeButton,
            _viewModel,
            () => _viewModel.IsWorkflowMode && _viewModel.UsesFilingTypes,
            nameof(HomeViewModel.IsWorkflowMode),
            nameof(HomeViewModel.UsesFilingTypes));
        WinFormsViewBinding.BindVisible(openCustomersButton, _viewModel, () => _viewModel.IsWorkflowMode, nameof(HomeViewModel.IsWorkflowMode));
        WinFormsViewBinding.BindVisible(openWorkflowsButton, _viewModel, () => _viewModel.IsWorkflowMode, nameof(HomeViewModel.IsWorkflowMode));
        WinFormsViewBinding.BindVisible(nextTriggerLabel, _viewModel, () => _viewModel.HasNextTrigger, nameof(HomeViewModel.HasNextTrigger));
        WinFormsViewBinding.BindVisible(attentionLabel, _viewModel, () => _viewModel.HasAttentionItems, nameof(HomeViewModel.HasAttentionItems));

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Performs the first sync before any change notification arrives.
        ApplyModeChrome();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name is treated as "everything changed," so it also refreshes the mode
        // chrome.
        if (e.PropertyName is null
            or nameof(HomeViewModel.IsAdHocMode)
            or nameof(HomeViewModel.IsWorkflowMode)
            or nameof(HomeViewModel.CanUseWorkflowMode)
            or nameof(HomeViewModel.IsCaModule)
            or nameof(HomeViewModel.MessagingMode))
        {
            ApplyModeChrome();
            DefaultActionBinder.Apply(this);
        }
    }

    private void ApplyModeChrome()
    {
        _suppressModeEvents = true;
        // Checking one radio unchecks its sibling in the same container. The flag covers the
        // CheckedChanged events from both.
        adHocModeRadio.Checked = _viewModel.IsAdHocMode;
        workflowModeRadio.Checked = _viewModel.IsWorkflowMode;
        _suppressModeEvents = false;

        // Only the workflow radio is gated. The ad-hoc radio stays enabled.
        workflowModeRadio.Enabled = _viewModel.CanUseWorkflowMode;
        LayoutWorkflowButtons();
    }

    /// <summary>
    /// Packs the visible workflow buttons left to right on row y=484, starting at x=40, each 140
    /// wide with a 14 gap. With the filing-type button hidden, the remaining buttons land at x=40,
    /// 194 and 348. Control.Visible also reports false while a parent is not shown, and such a
    /// button keeps its position from InitializeComponent.
    /// </summary>
    private void LayoutWorkflowButtons()
    {
        var x = 40;
        foreach (var button in new[] { newWorkItemButton, newFilingTypeButton, openCustomersButton, openWorkflowsButton })
        {
            if (!button.Visible)
            {
                continue;
            }

            var width = 140;
            button.Location = new Point(x, 484);
            button.Size = new Size(width, 32);
            x += width + 14;
        }
    }

    /// <summary>
    /// Disposes the component container, then lets the base class dispose the child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Both mode button sets share row y=484 because the bindings show only one set at a time.
    /// Layout is suspended while the properties are set and resumed at the end.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        contentPanel = new Panel();
        brandLabel = new Label();
        welcomeLabel = new Label();
        modeLabel = new Label();
        adHocModeRadio = new RadioButton();
        workflowModeRadio = new RadioButton();
        pitchLabel = new Label();
        monthCostSummaryLabel = new Label();
        openCostDashboardButton = new Button();
        summaryLabel = new Label();
        nextTriggerLabel = new Label();
        attentionLabel = new Label();
        autoSendStatusLabel = new Label();
        newSendButton = new Button();
        openBatchesButton = new Button();
        newWorkItemButton = new Button();
        newFilingTypeButton = new Button();
        openCustomersButton = new Button();
        openWorkflowsButton = new Button();
        statusLabel = new Label();
        errorLabel = new Label();
        busyProgressBar = new ProgressBar();

        contentPanel.SuspendLayout();
        SuspendLayout();

        contentPanel.Dock = DockStyle.Fill;
        contentPanel.AutoScroll = true;
        contentPanel.Padding = new Padding(40);
        contentPanel.Controls.AddRange(new Control[]
        {
            busyProgressBar,
            errorLabel,
            statusLabel,
            openWorkflowsButton,
            openCustomersButton,
            newFilingTypeButton,
            newWorkItemButton,
            openBatchesButton,
            newSendButton,
            autoSendStatusLabel,
            attentionLabel,
            nextTriggerLabel,
            summaryLabel,
            openCostDashboardButton,
            monthCostSummaryLabel,
            pitchLabel,
            workflowModeRadio,
            adHocModeRadio,
            modeLabel,
            welcomeLabel,
            brandLabel
        });

        brandLabel.AutoSize = true;
        brandLabel.ForeColor = SystemColors.GrayText;
        brandLabel.Location = new Point(40, 40);
        brandLabel.MaximumSize = new Size(760, 0);
        brandLabel.Text = "Trusted messaging for your practice.";

        welcomeLabel.AutoSize = true;
        welcomeLabel.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
        welcomeLabel.Location = new Point(40, 70);
        welcomeLabel.Text = "Welcome";

        modeLabel.AutoSize = true;
        modeLabel.Location = new Point(40, 118);
        modeLabel.Text = "Preferred mode";

        adHocModeRadio.AutoSize = true;
        adHocModeRadio.Location = new Point(40, 142);
        adHocModeRadio.Text = "One-time / ad-hoc send";

        workflowModeRadio.AutoSize = true;
        workflowModeRadio.Location = new Point(220, 142);
        workflowModeRadio.Text = "Workflow reminders";

        pitchLabel.Location = new Point(40, 178);
        pitchLabel.Size = new Size(760, 40);

        monthCostSummaryLabel.Location = new Point(40, 226);
        monthCostSummaryLabel.Size = new Size(560, 28);
        monthCostSummaryLabel.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        monthCostSummaryLabel.Text = "This month · 0 sent · 0 failed · est. ₹0.00";

        openCostDashboardButton.Text = "Open cost dashboard";
        openCostDashboardButton.Location = new Point(620, 222);
        openCostDashboardButton.Size = new Size(160, 32);

        summaryLabel.Location = new Point(40, 268);
        summaryLabel.Size = new Size(760, 40);
        summaryLabel.ForeColor = Color.FromArgb(40, 40, 40);

        nextTriggerLabel.Location = new Point(40, 316);
        nextTriggerLabel.Size = new Size(760, 28);
        nextTriggerLabel.ForeColor = Color.FromArgb(40, 40, 40);

        attentionLabel.Location = new Point(40, 352);
        attentionLabel.Size = new Size(760, 72);
        attentionLabel.ForeColor = Color.FromArgb(140, 70, 20);

        autoSendStatusLabel.Location = new Point(40, 432);
        autoSendStatusLabel.Size = new Size(760, 40);
        autoSendStatusLabel.ForeColor = SystemColors.GrayText;

        newSendButton.Text = "New one-time send";
        newSendButton.Location = new Point(40, 484);
        newSendButton.Size = new Size(170, 32);

        openBatchesButton.Text = "Open batches";
        openBatchesButton.Location = new Point(224, 484);
        openBatchesButton.Size = new Size(130, 32);

        newWorkItemButton.Text = "New work item";
        newWorkItemButton.Location = new Point(40, 484);
        newWorkItemButton.Size = new Size(140, 32);

        newFilingTypeButton.Text = "New filing type";
        newFilingTypeButton.Location = new Point(194, 484);
        newFilingTypeButton.Size = new Size(140, 32);

        openCustomersButton.Text = "Open customers";
        openCustomersButton.Location = new Point(348, 484);
        openCustomersButton.Size = new Size(140, 32);

        openWorkflowsButton.Text = "Open workflows";
        openWorkflowsButton.Location = new Point(502, 484);
        openWorkflowsButton.Size = new Size(140, 32);

        statusLabel.Location = new Point(40, 536);
        statusLabel.Size = new Size(760, 40);
        statusLabel.ForeColor = SystemColors.GrayText;

        errorLabel.AutoSize = true;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(40, 586);
        errorLabel.MaximumSize = new Size(760, 0);
        errorLabel.Visible = false;

        busyProgressBar.Location = new Point(40, 626);
        busyProgressBar.Size = new Size(280, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(contentPanel);
        Name = "HomeView";
        Size = new Size(960, 720);

        contentPanel.ResumeLayout(false);
        contentPanel.PerformLayout();
        ResumeLayout(false);
    }
}
