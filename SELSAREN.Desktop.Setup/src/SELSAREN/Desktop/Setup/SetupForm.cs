/*
 * Builds a fixed-size installer window that shows the configured API URL and three option
 * checkboxes, and runs the install when the button is clicked. InstallAsync locks the controls and
 * packs the settings and checkbox states into an InstallRequest. It then hands that request to
 * InstallerService on a worker thread, and status text flows back through a Progress callback into
 * the status label. On success the window closes; on cancellation or failure a message box
 * explains why and the controls are unlocked for another try.
 */
namespace SELSAREN.Desktop.Setup;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Supplies the display name, API URL and initial checkbox states, and is read again at install
    /// time for the URL.
    /// </summary>
    private readonly SetupSettings _settings;
    private readonly Label _statusLabel;
    private readonly CheckBox _autoStartCheckBox;
    private readonly CheckBox _desktopShortcutCheckBox;
    private readonly CheckBox _launchCheckBox;
    private readonly Button _installButton;
    private readonly ProgressBar _progressBar;

    public SetupForm(SetupSettings settings)
    {
        _settings = settings;
        Text = $"{settings.DisplayName} Setup";
        // Child controls are placed by absolute coordinates inside this fixed size, so changing it
        // means repositioning them.
        Width = 520;
        Height = 360;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = BrandingAssets.AppIcon;

        // The header is 56 pixels tall and docked at the top, and the description label starts at
        // Top = 56 to sit just below it.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(16, 12, 16, 0)
        };

        var logoPanel = new BrandingLogoPanel(BrandingAssets.NavLogo, true)
        {
            Location = new Point(0, 0)
        };

        // Starts at x = 52 to leave room for the logo panel placed at the header's origin.
        var titleLabel = new Label
        {
            AutoSize = false,
            Location = new Point(52, 6),
            Size = new Size(430, 32),
            Text = settings.DisplayName,
            Font = new Font(Font.FontFamily, 14f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        header.Controls.Add(logoPanel);
        header.Controls.Add(titleLabel);

        var description = new Label
        {
            AutoSize = false,
            Left = 16,
            Top = 56,
            Width = 470,
            Height = 60,
            Text = $"This installer will install FlowDesk Desktop, configure the API endpoint for this environment, and optionally start the app when you sign in to Windows."
        };

        var endpoint = new Label
        {
            AutoSize = false,
            Left = 16,
            Top = 120,
            Width = 470,
            Height = 40,
            Text = $"API URL:{Environment.NewLine}{settings.ApiBaseUrl}"
        };

        _autoStartCheckBox = new CheckBox
        {
            Left = 16,
            Top = 168,
            Width = 470,
            Text = "Start FlowDesk Desktop when I sign in to Windows",
            Checked = settings.AutoStart
        };

        // Unlike the other two options, this one always starts checked rather than reading a
        // setting.
        _desktopShortcutCheckBox = new CheckBox
        {
            Left = 16,
            Top = 196,
            Width = 470,
            Text = "Create a desktop shortcut",
            Checked = true
        };

        _launchCheckBox = new CheckBox
        {
            Left = 16,
            Top = 224,
            Width = 470,
            Text = "Launch FlowDesk Desktop after install",
            Checked = settings.LaunchAfterInstall
        };

        _progressBar = new ProgressBar
        {
            Left = 16,
            Top = 260,
            Width = 470,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Visible = false
        };

        _statusLabel = new Label
        {
            AutoSize = false,
            Left = 16,
            Top = 290,
            Width = 320,
            Height = 24,
            Text = "Ready to install."
        };

        _installButton = new Button
        {
            Text = "Install",
            Left = 360,
            Top = 284,
            Width = 126,
            Height = 32
        };
        // InstallAsync catches its own exceptions, so failures surface as message boxes instead of
        // escaping the event handler.
        _installButton.Click += async (_, _) => await InstallAsync();

        Controls.Add(header);
        Controls.Add(description);
        Controls.Add(endpoint);
        Controls.Add(_autoStartCheckBox);
        Controls.Add(_desktopShortcutCheckBox);
        Controls.Add(_launchCheckBox);
        Controls.Add(_progressBar);
        Controls.Add(_statusLabel);
        Controls.Add(_installButton);
    }

    private async Task InstallAsync()
    {
        // Locking the inputs first stops a second click from starting a parallel install and
        // freezes the options captured below.
        _installButton.Enabled = false;
        _autoStartCheckBox.Enabled = false;
        _desktopShortcutCheckBox.Enabled = false;
        _launchCheckBox.Enabled = false;
        _progressBar.Visible = true;

        var request = new InstallRequest
        {
            ApiBaseUrl = _settings.ApiBaseUrl,
            EnableAutoStart = _autoStartCheckBox.Checked,
            CreateDesktopShortcut = _desktopShortcutCheckBox.Checked,
            LaunchAfterInstall = _launchCheckBox.Checked,
            ConfirmCloseRunningDesktop = ConfirmCloseRunningDesktop
        };
        // Progress<T> captures the UI synchronization context here, so reports from the worker
        // thread update the label on the UI thread.
        var progress = new Progress<string>(status => _statusLabel.Text = status);

        try
        {
            // Running on a thread-pool thread keeps the window painting and the marquee moving,
            // and the await resumes on the UI thread, so Close runs there.
            await Task.Run(() => InstallerService.Install(request, progress));
            Close();
        }
        catch (InstallCancelledException exception)
        {
            // Cancellation is shown as information rather than an error, and its catch sits before
            // the general one so it takes precedence.
            _statusLabel.Text = "Installation cancelled.";
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            RestoreInstallControls();
        }
        catch (Exception exception)
        {
            _statusLabel.Text = "Installation failed.";
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            RestoreInstallControls();
        }
    }

    /// <summary>
    /// Passed into the request as a delegate, it returns true only when the user answers Yes.
    /// </summary>
    private bool ConfirmCloseRunningDesktop()
    {
        return MessageBox.Show(
            this,
            "FlowDesk Desktop is running. Close it and continue installation?",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Undoes the locking at the start of InstallAsync so options can be changed and Install
    /// clicked again.
    /// </summary>
    private void RestoreInstallControls()
    {
        _installButton.Enabled = true;
        _autoStartCheckBox.Enabled = true;
        _desktopShortcutCheckBox.Enabled = true;
        _launchCheckBox.Enabled = true;
        _progressBar.Visible = false;
    }
}
