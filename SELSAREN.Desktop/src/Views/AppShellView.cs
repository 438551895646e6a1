/*
 * Builds the signed-in frame in code and then ties it to the view model. The constructor runs
 * BuildLayout before WireViewModel, because wiring looks up section buttons that only BuildLayout
 * creates. Menu buttons, the WhatsApp Ready button and the sign-out button run view model
 * commands. The view model's properties in turn drive the highlighted section, the work-items
 * label, button visibility, the header text and the status strip. OnNavigatedTo runs once the
 * shell is shown, and Dispose removes the Navigated handler it adds.
 */
using CommunityToolkit.Mvvm.Input;
using SELSAREN.Desktop.Branding;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// The signed-in frame: a side menu of sections and an inner panel that later navigations land in.
/// Handing the inner panel to the navigation service is what keeps the menu in place while the
/// content changes; sign-out hands the main window's panel back.
/// </summary>
public sealed class AppShellView : UserControl, INavigationAware
{
    private readonly AppShellViewModel _viewModel;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Filled by AddSection, one entry per section key, and read by WireViewModel for highlighting
    /// and per-section visibility.
    /// </summary>
    private readonly Dictionary<AppShellSection, Button> _sectionButtons = new();

    /// <summary>
    /// The menu buttons are 190 wide, and the list adds 8 of padding on each side, so 190 + 8 + 8 =
    /// 206 fits inside this 210-wide panel.
    /// </summary>
    private readonly Panel _menuPanel = new() { Dock = DockStyle.Left, Width = 210, BackColor = Color.FromArgb(24, 56, 74) };
    private readonly FlowLayoutPanel _menuButtons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8, 4, 8, 4) };
    private readonly Panel _headerPanel = new() { Dock = DockStyle.Top, Height = 64, Padding = new Padding(12, 6, 12, 6) };
    /// <summary>
    /// UseMnemonic is off on both header labels, so an ampersand in the organization name or
    /// tagline is shown as typed rather than turned into an access-key underline.
    /// </summary>
    private readonly Label _organizationLabel = new() { AutoSize = true, UseMnemonic = false, Location = new Point(12, 6), Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold) };
    private readonly Label _taglineLabel = new() { AutoSize = true, UseMnemonic = false, Location = new Point(12, 30), ForeColor = SystemColors.GrayText };
    /// <summary>
    /// Both header buttons are anchored top-right, and the Resize handler in BuildLayout keeps
    /// their horizontal position.
    /// </summary>
    private readonly Button _readyButton = new() { Text = "WhatsApp Ready", Anchor = AnchorStyles.Top | AnchorStyles.Right, Size = new Size(130, 30) };
    private readonly Button _signOutButton = new() { Text = "Sign out", Anchor = AnchorStyles.Top | AnchorStyles.Right, Size = new Size(90, 30) };
    /// <summary>
    /// Starts hidden, and BindMessageLabel in WireViewModel shows it only while there is a status
    /// message.
    /// </summary>
    private readonly Label _statusLabel = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 4, 12, 4), BackColor = Color.LightYellow, Visible = false };
    private readonly Panel _contentPanel = new() { Dock = DockStyle.Fill };

    public AppShellView(AppShellViewModel viewModel, INavigationService navigationService)
    {
        _viewModel = viewModel;
        _navigationService = navigationService;
        BuildLayout();
        WireViewModel();
    }

    /// <summary>
    /// The shell is in place once this runs, so the inner panel takes over and the view model's
    /// start navigates Home into it.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        // The content host is switched before Initialize runs and the handler is subscribed before
        // it too. That way the Home navigation Initialize starts lands in the inner panel, and any
        // Navigated it raises already reaches OnNavigated.
        _navigationService.SetContentHost(_contentPanel);
        _navigationService.Navigated += OnNavigated;
        _viewModel.Initialize();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The navigation service keeps this handler in its Navigated list, so removing it
            // stops a disposed shell from being told about later navigations.
            _navigationService.Navigated -= OnNavigated;
        }

        base.Dispose(disposing);
    }

    private void OnNavigated(object? sender, Type? viewType)
    {
        // A null type or the shell's own type is not a change of content, so only views shown
        // inside the shell are passed to the view model.
        if (viewType is not null && viewType != typeof(AppShellView))
        {
            _viewModel.OnContentNavigated(viewType);
        }
    }

    private void BuildLayout()
    {
        var logo = new PictureBox { Image = BrandingAssets.NavLogo, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 56, Margin = new Padding(0) };
        // The fill-docked button list is added before the top-docked logo, so the logo takes the
        // top 56 pixels and the list fills the space below it.
        _menuPanel.Controls.Add(_menuButtons);
        _menuPanel.Controls.Add(logo);

        // The FlowLayoutPanel runs top-down in add order, so the order of these calls is the menu
        // order.
        AddSection(AppShellSection.Home, "Home", _viewModel.GoHomeCommand);
        AddSection(AppShellSection.Dashboard, "Dashboard", _viewModel.GoDashboardCommand);
        AddSection(AppShellSection.Customers, "Customers", _viewModel.GoCustomersCommand);
        AddSection(AppShellSection.WorkItems, "Work items", _viewModel.GoWorkItemsCommand);
        AddSection(AppShellSection.CaSetup, "CA setup", _viewModel.GoCaSetupCommand);
        AddSection(AppShellSection.FilingTypes, "Filing types", _viewModel.GoFilingTypesCommand);
        AddSection(AppShellSection.Workflows, "Workflows", _viewModel.GoWorkflowsCommand);
        AddSection(AppShellSection.Templates, "Templates", _viewModel.GoTemplatesCommand);
        AddSection(AppShellSection.Logs, "Reminder history", _viewModel.GoLogsCommand);
        AddSection(AppShellSection.AdHocSends, "One-time sends", _viewModel.GoAdHocSendsCommand);
        AddSection(AppShellSection.Import, "Import", _viewModel.GoImportCommand);
        AddSection(AppShellSection.Settings, "Settings", _viewModel.GoSettingsCommand);

        // The offsets follow from the button sizes. 102 is the 90-wide sign-out button plus a 12
        // margin, and 242 is 102 + a 10 gap + the 130-wide ready button. This placement uses the
        // header's width before layout, so the Resize handler below corrects it.
        _signOutButton.Location = new Point(_headerPanel.Width - 102, 16);
        _readyButton.Location = new Point(_headerPanel.Width - 242, 16);
        _headerPanel.Controls.AddRange(new Control[] { _organizationLabel, _taglineLabel, _readyButton, _signOutButton });
        // Worked example for a header 1000 wide: sign-out goes to 1000 − 90 − 12 = 898, and ready
        // goes to 898 − 130 − 10 = 758.
        _headerPanel.Resize += (_, _) =>
        {
            _signOutButton.Left = _headerPanel.ClientSize.Width - _signOutButton.Width - 12;
            _readyButton.Left = _signOutButton.Left - _readyButton.Width - 10;
        };

        // Fill first, then the docked edges, so WinForms lays the edges out around the content.
        Controls.Add(_contentPanel);
        Controls.Add(_statusLabel);
        Controls.Add(_headerPanel);
        Controls.Add(_menuPanel);
        Name = "AppShellView";
        Size = new Size(1100, 700);
    }

    private void AddSection(AppShellSection section, string text, IRelayCommand command)
    {
        var button = new Button
        {
            Text = text,
            Width = 190,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 2, 0, 2),
        };
        button.FlatAppearance.BorderSize = 0;
        // The click passes a null parameter, as none of the section commands take one.
        button.Click += (_, _) => command.Execute(null);
        _sectionButtons[section] = button;
        _menuButtons.Controls.Add(button);
    }

    private void WireViewModel()
    {
        // Every button is repainted on each call, so the previous selection loses its highlight.
        // Unselected buttons go transparent and show the menu panel's dark colour.
        void ShowSelection()
        {
            foreach (var (section, button) in _sectionButtons)
            {
                var selected = section == _viewModel.SelectedSection;
                button.BackColor = selected ? Color.FromArgb(44, 110, 140) : Color.Transparent;
                button.Font = new Font(button.Font, selected ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        void ShowWorkItemsLabel() => _sectionButtons[AppShellSection.WorkItems].Text = _viewModel.WorkItemsNavLabel;

        // Both are shown once up front, since PropertyChanged only reports later changes.
        ShowSelection();
        ShowWorkItemsLabel();
        _viewModel.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so both refreshes run.
            if (e.PropertyName is null or nameof(AppShellViewModel.SelectedSection))
                ShowSelection();
            if (e.PropertyName is null or nameof(AppShellViewModel.WorkItemsNavLabel))
                ShowWorkItemsLabel();
        };

        // Customers, Work items and Import share one flag, while CA setup, Filing types, Workflows
        // and Reminder history each have their own. Home, Dashboard, Templates, One-time sends and
        // Settings are never hidden by this code.
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.Customers], _viewModel,
            () => _viewModel.AreModuleFeaturesVisible, nameof(AppShellViewModel.AreModuleFeaturesVisible));
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.WorkItems], _viewModel,
            () => _viewModel.AreModuleFeaturesVisible, nameof(AppShellViewModel.AreModuleFeaturesVisible));
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.Import], _viewModel,
            () => _viewModel.AreModuleFeaturesVisible, nameof(AppShellViewModel.AreModuleFeaturesVisible));
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.CaSetup], _viewModel,
            () => _viewModel.IsCaSetupNavVisible, nameof(AppShellViewModel.IsCaSetupNavVisible));
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.FilingTypes], _viewModel,
            () => _viewModel.IsFilingTypesNavVisible, nameof(AppShellViewModel.IsFilingTypesNavVisible));
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.Workflows], _viewModel,
            () => _viewModel.IsWorkflowsNavVisible, nameof(AppShellViewModel.IsWorkflowsNavVisible));
        WinFormsViewBinding.BindVisible(_sectionButtons[AppShellSection.Logs], _viewModel,
            () => _viewModel.IsRemindersSectionVisible, nameof(AppShellViewModel.IsRemindersSectionVisible));

        // Plain data bindings by property name, which update only when the view model raises
        // PropertyChanged for that name.
        _organizationLabel.DataBindings.Add("Text", _viewModel, nameof(AppShellViewModel.OrganizationDisplayName));
        _taglineLabel.DataBindings.Add("Text", _viewModel, nameof(AppShellViewModel.BrandTagline));
        WinFormsViewBinding.BindMessageLabel(_statusLabel, _viewModel,
            () => _viewModel.StatusMessage,
            () => !string.IsNullOrWhiteSpace(_viewModel.StatusMessage),
            nameof(AppShellViewModel.StatusMessage));
        // The ready button appears only while WhatsApp is paused, and it is clickable only when
        // the view model allows the signal.
        WinFormsViewBinding.BindVisible(_readyButton, _viewModel,
            () => _viewModel.IsWhatsAppPaused, nameof(AppShellViewModel.IsWhatsAppPaused));
        WinFormsViewBinding.BindEnabled(_readyButton, _viewModel,
            () => _viewModel.CanSignalWhatsAppReady, nameof(AppShellViewModel.CanSignalWhatsAppReady));

        _readyButton.Click += (_, _) => _viewModel.WhatsAppReadyCommand.Execute(null);
        // The sign-out command is asynchronous, so the handler awaits it rather than calling
        // Execute.
        _signOutButton.Click += async (_, _) => await _viewModel.SignOutCommand.ExecuteAsync(null);
    }
}
