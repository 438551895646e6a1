using SELSAREN.Desktop.Branding;
using SELSAREN.Shared.Contracts.Constants;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// Shown while the database migrates and the host starts, so a slow first start shows progress
/// instead of nothing. Program swaps it for the main window once startup routing is done.
/// </summary>
public sealed class StartupSplashForm : Form
{
    private readonly Label _statusLabel;

    public StartupSplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Size = new Size(420, 260);
        BackColor = Color.White;
        Text = ProductBrand.DesktopName;
        Icon = BrandingAssets.AppIcon;

        var logo = new PictureBox
        {
            Image = BrandingAssets.LargeLogo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Dock = DockStyle.Fill,
        };
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
            Text = "Preparing database.",
        };
        Controls.Add(logo);
        Controls.Add(_statusLabel);
    }

    /// <summary>
    /// Startup work follows on the UI thread; painting now makes the splash visible before it.
    /// </summary>
    public void EnsurePainted()
    {
        Refresh();
        Application.DoEvents();
    }

    public void SetStatus(string status)
    {
        _statusLabel.Text = status;
        EnsurePainted();
    }
}
