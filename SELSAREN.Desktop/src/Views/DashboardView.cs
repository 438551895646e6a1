/*
 * Shows a monthly WhatsApp sending dashboard: counts of sent and failed messages, estimated cost
 * and the utility rate, plus a list of upcoming reminders. The view holds no data of its own, and
 * every value it shows comes from the injected DashboardViewModel through data bindings and
 * property-change handlers. The constructor first builds the controls and then binds them, so that
 * binding never sees a null control. Navigating to the view starts the view model's loading, and
 * the buttons call the view model's commands.
 */
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;
using SELSAREN.Desktop.Services.Ops;

namespace SELSAREN.Desktop.Views;

public class DashboardView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly DashboardViewModel _viewModel;

    /// <summary>
    /// InitializeComponent must run before WireViewModel, because the control fields stay null
    /// until it creates them.
    /// </summary>
    public DashboardView(DashboardViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Exposes the Refresh button as the action the host can treat as the default.
    /// </summary>
    public IButtonControl DefaultAction => refreshButton;

    /// <summary>
    /// Starts the view model's load without awaiting it, so the busy bar and error label show
    /// progress and failures.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        _viewModel.InitializeAsync();
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes each picker change straight into SelectedMonth instead of
        // waiting for focus to leave the picker.
        monthPicker.DataBindings.Add(nameof(monthPicker.Value), _viewModel, nameof(DashboardViewModel.SelectedMonth), true, DataSourceUpdateMode.OnPropertyChanged);
        monthLabel.DataBindings.Add(nameof(monthLabel.Text), _viewModel, nameof(DashboardViewModel.MonthLabel), false, DataSourceUpdateMode.OnPropertyChanged);
        sentCardValueLabel.DataBindings.Add(nameof(sentCardValueLabel.Text), _viewModel, nameof(DashboardViewModel.SucceededCount), false, DataSourceUpdateMode.OnPropertyChanged);
        failedCardValueLabel.DataBindings.Add(nameof(failedCardValueLabel.Text), _viewModel, nameof(DashboardViewModel.FailedCount), false, DataSourceUpdateMode.OnPropertyChanged);
        // With formatting enabled, 1234.5 shows as "₹1,234.50" under a culture that groups digits
        // with commas.
        costCardValueLabel.DataBindings.Add(nameof(costCardValueLabel.Text), _viewModel, nameof(DashboardViewModel.EstimatedCostInr), true, DataSourceUpdateMode.OnPropertyChanged, "₹{0:N2}");
        rateCardValueLabel.DataBindings.Add(nameof(rateCardValueLabel.Text), _viewModel, nameof(DashboardViewModel.UtilityRateInr), true, DataSourceUpdateMode.OnPropertyChanged, "₹{0:N2}");
        breakdownLabel.DataBindings.Add(nameof(breakdownLabel.Text), _viewModel, nameof(DashboardViewModel.BreakdownText), false, DataSourceUpdateMode.OnPropertyChanged);
        attentionBannerLabel.DataBindings.Add(nameof(attentionBannerLabel.Text), _viewModel, nameof(DashboardViewModel.AttentionBannerText), false, DataSourceUpdateMode.OnPropertyChanged);
        upcomingHeaderLabel.DataBindings.Add(nameof(upcomingHeaderLabel.Text), _viewModel, nameof(DashboardViewModel.UpcomingHeaderText), false, DataSourceUpdateMode.OnPropertyChanged);
        upcomingListBox.DataSource = _viewModel.UpcomingReminders;

        // A property name of null means that every property changed, so the list is rebound in
        // that case too.
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DashboardViewModel.UpcomingReminders) || args.PropertyName is null)
            {
                // Setting DataSource to null clears DisplayMember, so DisplayMember is set again
                // before the new list is attached.
                upcomingListBox.DataSource = null;
                upcomingListBox.DisplayMember = nameof(UpcomingReminderItem.DisplayText);
                upcomingListBox.DataSource = _viewModel.UpcomingReminders;
            }
        };

        refreshButton.Click += async (_, _) => await _viewModel.RefreshCommand.ExecuteAsync(null);
        openReminderHistoryButton.Click += (_, _) => _viewModel.OpenReminderHistoryCommand.Execute(null);

        // Passes getters and the property names to watch, so the label's text and visibility
        // follow the error state.
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(DashboardViewModel.ErrorMessage),
            nameof(DashboardViewModel.HasErrorMessage));

        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(DashboardViewModel.IsBusy));
        WinFormsViewBinding.BindVisible(attentionBannerLabel, _viewModel, () => _viewModel.HasAttentionBanner, nameof(DashboardViewModel.HasAttentionBanner));
        // The header and the history button follow ShowUpcomingSection, but the list follows
        // HasUpcomingReminders, so the header can show while the list stays hidden.
        WinFormsViewBinding.BindVisible(upcomingHeaderLabel, _viewModel, () => _viewModel.ShowUpcomingSection, nameof(DashboardViewModel.ShowUpcomingSection));
        WinFormsViewBinding.BindVisible(openReminderHistoryButton, _viewModel, () => _viewModel.ShowUpcomingSection, nameof(DashboardViewModel.ShowUpcomingSection));
        WinFormsViewBinding.BindVisible(upcomingListBox, _viewModel, () => _viewModel.HasUpcomingReminders, nameof(DashboardViewModel.HasUpcomingReminders));
    }

    /// <summary>
    /// Lays out the controls at fixed pixel positions while layout is suspended. The cards sit 192
    /// px apart, which is a width of 180 plus a 12 px gap.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        contentPanel = new Panel();
        titleLabel = new Label();
        subtitleLabel = new Label();
        attentionBannerLabel = new Label();
        monthPicker = new DateTimePicker();
        monthLabel = new Label();
        refreshButton = new Button();
        cardsPanel = new Panel();
        sentCardPanel = new Panel();
        sentCardTitleLabel = new Label();
        sentCardValueLabel = new Label();
        failedCardPanel = new Panel();
        failedCardTitleLabel = new Label();
        failedCardValueLabel = new Label();
        costCardPanel = new Panel();
        costCardTitleLabel = new Label();
        costCardValueLabel = new Label();
        rateCardPanel = new Panel();
        rateCardTitleLabel = new Label();
        rateCardValueLabel = new Label();
        breakdownLabel = new Label();
        upcomingHeaderLabel = new Label();
        upcomingListBox = new ListBox();
        openReminderHistoryButton = new Button();
        errorLabel = new Label();
        busyProgressBar = new ProgressBar();

        contentPanel.SuspendLayout();
        cardsPanel.SuspendLayout();
        sentCardPanel.SuspendLayout();
        failedCardPanel.SuspendLayout();
        costCardPanel.SuspendLayout();
        rateCardPanel.SuspendLayout();
        SuspendLayout();

        contentPanel.Dock = DockStyle.Fill;
        contentPanel.AutoScroll = true;
        contentPanel.Padding = new Padding(40);
        contentPanel.Controls.AddRange([
            busyProgressBar,
            errorLabel,
            openReminderHistoryButton,
            upcomingListBox,
            upcomingHeaderLabel,
            breakdownLabel,
            cardsPanel,
            refreshButton,
            monthLabel,
            monthPicker,
            attentionBannerLabel,
            subtitleLabel,
            titleLabel]);

        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
        titleLabel.Location = new Point(40, 40);
        titleLabel.Text = "WhatsApp cost dashboard";

        subtitleLabel.Location = new Point(40, 82);
        subtitleLabel.Size = new Size(760, 36);
        subtitleLabel.ForeColor = SystemColors.GrayText;
        subtitleLabel.Text = "Monthly WhatsApp API send volume and estimated utility-template cost from platform rates.";

        attentionBannerLabel.Location = new Point(40, 118);
        attentionBannerLabel.Size = new Size(760, 40);
        attentionBannerLabel.ForeColor = Color.FromArgb(140, 70, 20);

        monthPicker.CustomFormat = "MMMM yyyy";
        monthPicker.Format = DateTimePickerFormat.Custom;
        monthPicker.ShowUpDown = true;
        monthPicker.Location = new Point(40, 168);
        monthPicker.Size = new Size(180, 23);

        monthLabel.AutoSize = true;
        monthLabel.Location = new Point(232, 172);
        monthLabel.ForeColor = SystemColors.GrayText;

        refreshButton.Text = "Refresh";
        refreshButton.Location = new Point(420, 166);
        refreshButton.Size = new Size(90, 28);

        cardsPanel.Location = new Point(40, 210);
        cardsPanel.Size = new Size(760, 120);
        cardsPanel.Controls.AddRange([rateCardPanel, costCardPanel, failedCardPanel, sentCardPanel]);

        sentCardPanel.BackColor = Color.FromArgb(245, 248, 252);
        sentCardPanel.Location = new Point(0, 0);
        sentCardPanel.Size = new Size(180, 110);
        sentCardPanel.Controls.AddRange([sentCardValueLabel, sentCardTitleLabel]);

        sentCardTitleLabel.AutoSize = true;
        sentCardTitleLabel.ForeColor = SystemColors.GrayText;
        sentCardTitleLabel.Location = new Point(16, 16);
        sentCardTitleLabel.Text = "Sent";

        sentCardValueLabel.AutoSize = true;
        sentCardValueLabel.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);
        sentCardValueLabel.Location = new Point(16, 44);
        sentCardValueLabel.Text = "0";

        failedCardPanel.BackColor = Color.FromArgb(252, 245, 245);
        failedCardPanel.Location = new Point(192, 0);
        failedCardPanel.Size = new Size(180, 110);
        failedCardPanel.Controls.AddRange([failedCardValueLabel, failedCardTitleLabel]);

        failedCardTitleLabel.AutoSize = true;
        failedCardTitleLabel.ForeColor = SystemColors.GrayText;
        failedCardTitleLabel.Location = new Point(16, 16);
        failedCardTitleLabel.Text = "Failed";

        failedCardValueLabel.AutoSize = true;
        failedCardValueLabel.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);
        failedCardValueLabel.Location = new Point(16, 44);
        failedCardValueLabel.Text = "0";

        costCardPanel.BackColor = Color.FromArgb(245, 252, 246);
        costCardPanel.Location = new Point(384, 0);
        costCardPanel.Size = new Size(180, 110);
        costCardPanel.Controls.AddRange([costCardValueLabel, costCardTitleLabel]);

        costCardTitleLabel.AutoSize = true;
        costCardTitleLabel.ForeColor = SystemColors.GrayText;
        costCardTitleLabel.Location = new Point(16, 16);
        costCardTitleLabel.Text = "Est. cost";

        costCardValueLabel.AutoSize = true;
        costCardValueLabel.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);
        costCardValueLabel.Location = new Point(16, 44);
        costCardValueLabel.Text = "₹0.00";

        rateCardPanel.BackColor = Color.FromArgb(248, 245, 252);
        rateCardPanel.Location = new Point(576, 0);
        rateCardPanel.Size = new Size(180, 110);
        rateCardPanel.Controls.AddRange([rateCardValueLabel, rateCardTitleLabel]);

        rateCardTitleLabel.AutoSize = true;
        rateCardTitleLabel.ForeColor = SystemColors.GrayText;
        rateCardTitleLabel.Location = new Point(16, 16);
        rateCardTitleLabel.Text = "Utility rate";

        rateCardValueLabel.AutoSize = true;
        rateCardValueLabel.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);
        rateCardValueLabel.Location = new Point(16, 44);
        rateCardValueLabel.Text = "₹0.00";

        breakdownLabel.Location = new Point(40, 340);
        breakdownLabel.Size = new Size(760, 24);
        breakdownLabel.ForeColor = Color.FromArgb(40, 40, 40);

        upcomingHeaderLabel.Location = new Point(40, 380);
        upcomingHeaderLabel.Size = new Size(560, 24);
        upcomingHeaderLabel.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        upcomingHeaderLabel.Text = "Upcoming reminders";

        openReminderHistoryButton.Text = "Reminder history";
        openReminderHistoryButton.Location = new Point(620, 374);
        openReminderHistoryButton.Size = new Size(140, 28);

        upcomingListBox.Location = new Point(40, 416);
        upcomingListBox.Size = new Size(760, 160);
        upcomingListBox.IntegralHeight = false;
        upcomingListBox.DisplayMember = nameof(UpcomingReminderItem.DisplayText);

        errorLabel.AutoSize = true;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(40, 592);
        errorLabel.MaximumSize = new Size(760, 0);
        errorLabel.Visible = false;

        busyProgressBar.Location = new Point(40, 628);
        busyProgressBar.Size = new Size(280, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(contentPanel);
        Name = "DashboardView";
        Size = new Size(960, 720);

        contentPanel.ResumeLayout(false);
        contentPanel.PerformLayout();
        cardsPanel.ResumeLayout(false);
        sentCardPanel.ResumeLayout(false);
        sentCardPanel.PerformLayout();
        failedCardPanel.ResumeLayout(false);
        failedCardPanel.PerformLayout();
        costCardPanel.ResumeLayout(false);
        costCardPanel.PerformLayout();
        rateCardPanel.ResumeLayout(false);
        rateCardPanel.PerformLayout();
        ResumeLayout(false);
    }

    /// <summary>
    /// Disposes the component container. The base call disposes the child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private System.ComponentModel.IContainer? components;
    /// <summary>
    /// null! is used because InitializeComponent assigns these fields during construction.
    /// </summary>
    private Panel contentPanel = null!;
    private Label titleLabel = null!;
    private Label subtitleLabel = null!;
    private Label attentionBannerLabel = null!;
    private DateTimePicker monthPicker = null!;
    private Label monthLabel = null!;
    private Button refreshButton = null!;
    private Panel cardsPanel = null!;
    private Panel sentCardPanel = null!;
    private Label sentCardTitleLabel = null!;
    private Label sentCardValueLabel = null!;
    private Panel failedCardPanel = null!;
    private Label failedCardTitleLabel = null!;
    private Label failedCardValueLabel = null!;
    private Panel costCardPanel = null!;
    private Label costCardTitleLabel = null!;
    private Label costCardValueLabel = null!;
    private Panel rateCardPanel = null!;
    private Label rateCardTitleLabel = null!;
    private Label rateCardValueLabel = null!;
    private Label breakdownLabel = null!;
    private Label upcomingHeaderLabel = null!;
    private ListBox upcomingListBox = null!;
    private Button openReminderHistoryButton = null!;
    private Label errorLabel = null!;
    private ProgressBar busyProgressBar = null!;
}
