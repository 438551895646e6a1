/*
 * Main window that hosts the page panel and a tray icon, and turns a user's close into hiding to
 * the tray. Only the tray menu's Exit item or a close that is not user-initiated lets the window
 * actually close. The tray icon's Open item and double-click both restore the window maximized. A
 * balloon hint explains the tray behaviour the first time the window is hidden.
 */
namespace SELSAREN.Desktop;

public class MainForm : Form
{
    /// <summary>
    /// Set only by ExitApplication, so that OnFormClosing lets the following Close go through
    /// instead of cancelling it.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Limits the tray balloon to the first hide during the form's lifetime.
    /// </summary>
    private bool _trayHintShown;

    private System.ComponentModel.IContainer? components = null;
    private Panel contentPanel = null!;
    private NotifyIcon trayIcon = null!;
    private ContextMenuStrip trayMenu = null!;

    public MainForm()
    {
        InitializeComponent();
        WireTray();
    }

    /// <summary>Page host panel for <see cref="Navigation.NavigationService"/>.</summary>
    public Panel ContentHost => contentPanel;

    private void WireTray()
    {
        var openItem = new ToolStripMenuItem("Open", null, (_, _) => RestoreFromTray());
        var exitItem = new ToolStripMenuItem("Exit", null, (_, _) => ExitApplication());

        trayMenu.Items.Add(openItem);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(exitItem);

        // InitializeComponent has already assigned the branded icon; the system default is used
        // only if that is null.
        trayIcon.Icon = Icon ?? SystemIcons.Application;
        trayIcon.Text = "FlowDesk";
        // InitializeComponent leaves the icon hidden; it shows only once the menu and handlers are
        // in place.
        trayIcon.Visible = true;
        trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Closing the window on taskbar = minimize to tray. App stays running for notifications.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closes from Windows shutdown, Application.Exit and similar reasons pass through, as does
        // an Exit chosen from the tray menu.
        if (_exitRequested || e.CloseReason != CloseReason.UserClosing)
        {
            // Real exit: hide tray icon first so Windows cleans it up properly.
            trayIcon.Visible = false;
            return;
        }

        // Cancelling keeps the form and its handle alive, so it can be shown again from the tray.
        e.Cancel = true;

        if (!Visible)
        {
            return;
        }

        // Hiding is queued to run after the closing event has returned, instead of inside the
        // handler.
        BeginInvoke(new Action(HideToTray));
    }

    private void HideToTray()
    {
        // The form may have been disposed or hidden between queueing and running, so the state is
        // checked again.
        if (IsDisposed || !IsHandleCreated || !Visible)
        {
            return;
        }

        if (WindowState != FormWindowState.Normal)
        {
            WindowState = FormWindowState.Normal;
        }

        ShowInTaskbar = false;
        Hide();

        if (_trayHintShown)
        {
            return;
        }

        _trayHintShown = true;
        trayIcon.ShowBalloonTip(
            3000,
            "FlowDesk",
            "FlowDesk is still running in the system tray. Right-click the icon to open or exit.",
            ToolTipIcon.Info);
    }

    /// <summary>Restore from tray when user launches FlowDesk again.</summary>
    public void ActivateExistingInstance()
    {
        RestoreFromTray();
    }

    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        // A restored window is always maximized, whatever its size before hiding.
        WindowState = FormWindowState.Maximized;
        Activate();
        BringToFront();
    }

    private void ExitApplication()
    {
        _exitRequested = true;
        trayIcon.Visible = false;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        contentPanel = new Panel();
        trayMenu = new ContextMenuStrip(components);
        trayIcon = new NotifyIcon(components);
        SuspendLayout();

        contentPanel.Dock = DockStyle.Fill;
        contentPanel.Location = new Point(0, 0);
        contentPanel.Name = "contentPanel";
        contentPanel.Size = new Size(960, 640);
        contentPanel.TabIndex = 0;

        trayMenu.Name = "trayMenu";

        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.Text = "FlowDesk";
        trayIcon.Visible = false;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(960, 640);
        Controls.Add(contentPanel);
        MinimumSize = new Size(720, 520);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "FlowDesk";
        Icon = Branding.BrandingAssets.AppIcon;
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;
        ResumeLayout(false);
    }
}
