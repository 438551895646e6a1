/*
 * Hosts a license-key entry screen whose state lives in a view model. The text box is two-way
 * bound to the key, and the error and info labels and the progress bar are bound through shared
 * binding helpers. The button and links forward clicks to the view model's async commands, and
 * removing the stored license first asks the user to confirm. On navigation the incoming parameter
 * goes straight to the view model, and while the view model reports busy the input controls are
 * disabled.
 */
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public class LicenseActivationView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly LicenseActivationViewModel _viewModel;
    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.Panel formPanel = null!;
    private System.Windows.Forms.Label titleLabel = null!;
    private System.Windows.Forms.Label subtitleLabel = null!;
    private System.Windows.Forms.Label licenseKeyLabel = null!;
    private System.Windows.Forms.TextBox licenseKeyTextBox = null!;
    private System.Windows.Forms.Label licenseKeyErrorLabel = null!;
    private System.Windows.Forms.Label errorLabel = null!;
    private System.Windows.Forms.Label infoLabel = null!;
    private System.Windows.Forms.Button activateButton = null!;
    private System.Windows.Forms.LinkLabel removeLicenseLink = null!;
    private System.Windows.Forms.LinkLabel signOutLink = null!;
    private System.Windows.Forms.ProgressBar busyProgressBar = null!;

    public LicenseActivationView(LicenseActivationViewModel viewModel)
    {
        _viewModel = viewModel;
        // InitializeComponent has to run before WireViewModel, because the control fields stay
        // null until it creates them and the bindings and event handlers attach to those
        // instances.
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Hands the activate button to the host as this view's default action.
    /// </summary>
    public IButtonControl? DefaultAction => activateButton;

    /// <summary>
    /// The parameter is forwarded untouched, so interpreting it is left entirely to the view model.
    /// </summary>
    public void OnNavigatedTo(object? parameter) => _viewModel.ApplyParameter(parameter);

    private void WireViewModel()
    {
        // OnPropertyChanged pushes every keystroke into LicenseKey at once, instead of waiting
        // until the text box loses focus or validates.
        licenseKeyTextBox.DataBindings.Add("Text", _viewModel, nameof(LicenseActivationViewModel.LicenseKey), false, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindFieldErrorLabel(licenseKeyErrorLabel, _viewModel, () => _viewModel.LicenseKeyError, nameof(LicenseActivationViewModel.LicenseKeyError));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage, new[] { nameof(LicenseActivationViewModel.ErrorMessage), nameof(LicenseActivationViewModel.HasErrorMessage) });
        WinFormsViewBinding.BindMessageLabel(infoLabel, _viewModel, () => _viewModel.InfoMessage, () => _viewModel.HasInfoMessage, new[] { nameof(LicenseActivationViewModel.InfoMessage), nameof(LicenseActivationViewModel.HasInfoMessage) });
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, new[] { nameof(LicenseActivationViewModel.IsBusy) });

        activateButton.Click += async (_, _) => await _viewModel.ActivateCommand.ExecuteAsync(null);
        removeLicenseLink.LinkClicked += async (_, _) => await ConfirmAndRemoveStoredLicenseAsync();
        signOutLink.LinkClicked += async (_, _) => await _viewModel.SignOutCommand.ExecuteAsync(null);
        // Listens for IsBusy changes so the enabled state can be toggled, since no binding above
        // covers Enabled.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private async Task ConfirmAndRemoveStoredLicenseAsync()
    {
        var result = System.Windows.Forms.MessageBox.Show(
            FindForm(),
            "This removes the license key stored on this device and clears local device registration. You will need to enter a new license key to continue.\n\nContinue?",
            "Remove license",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Warning,
            System.Windows.Forms.MessageBoxDefaultButton.Button2);

        // Button2 (No) is the default button, so pressing Enter or answering anything other than
        // Yes leaves the stored license untouched.
        if (result != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }

        await _viewModel.RemoveStoredLicenseCommand.ExecuteAsync(null);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every other property is already handled by the bindings set up in WireViewModel.
        if (e.PropertyName != nameof(LicenseActivationViewModel.IsBusy))
        {
            return;
        }

        // When IsBusy becomes true, all four inputs are disabled while the bound progress bar
        // appears, and they are enabled again once it turns false.
        var enabled = !_viewModel.IsBusy;
        licenseKeyTextBox.Enabled = enabled;
        activateButton.Enabled = enabled;
        removeLicenseLink.Enabled = enabled;
        signOutLink.Enabled = enabled;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        formPanel = new System.Windows.Forms.Panel();
        titleLabel = new System.Windows.Forms.Label();
        subtitleLabel = new System.Windows.Forms.Label();
        licenseKeyLabel = new System.Windows.Forms.Label();
        licenseKeyTextBox = new System.Windows.Forms.TextBox();
        licenseKeyErrorLabel = new System.Windows.Forms.Label();
        errorLabel = new System.Windows.Forms.Label();
        infoLabel = new System.Windows.Forms.Label();
        activateButton = new System.Windows.Forms.Button();
        removeLicenseLink = new System.Windows.Forms.LinkLabel();
        signOutLink = new System.Windows.Forms.LinkLabel();
        busyProgressBar = new System.Windows.Forms.ProgressBar();
        formPanel.SuspendLayout();
        SuspendLayout();

        formPanel.Anchor = System.Windows.Forms.AnchorStyles.None;
        formPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
            busyProgressBar, signOutLink, removeLicenseLink, activateButton, infoLabel, errorLabel,
            licenseKeyErrorLabel, licenseKeyTextBox, licenseKeyLabel, subtitleLabel, titleLabel });
        formPanel.Location = new System.Drawing.Point(270, 100);
        formPanel.Size = new System.Drawing.Size(420, 420);

        titleLabel.AutoSize = true;
        titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        titleLabel.Location = new System.Drawing.Point(0, 0);
        titleLabel.Text = "Activate license";
        subtitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        subtitleLabel.Location = new System.Drawing.Point(0, 40);
        subtitleLabel.Size = new System.Drawing.Size(400, 35);
        subtitleLabel.Text = "Enter your organization license key to register this device.";
        licenseKeyLabel.AutoSize = true;
        licenseKeyLabel.Location = new System.Drawing.Point(0, 95);
        licenseKeyLabel.Text = "License key *";
        licenseKeyTextBox.Location = new System.Drawing.Point(0, 113);
        licenseKeyTextBox.Size = new System.Drawing.Size(400, 23);
        licenseKeyErrorLabel.AutoSize = true;
        licenseKeyErrorLabel.ForeColor = System.Drawing.Color.Firebrick;
        licenseKeyErrorLabel.Location = new System.Drawing.Point(0, 139);
        licenseKeyErrorLabel.MaximumSize = new System.Drawing.Size(400, 0);
        licenseKeyErrorLabel.Visible = false;
        errorLabel.AutoSize = true;
        errorLabel.ForeColor = System.Drawing.Color.Firebrick;
        errorLabel.Location = new System.Drawing.Point(0, 170);
        errorLabel.MaximumSize = new System.Drawing.Size(400, 0);
        errorLabel.Visible = false;
        infoLabel.AutoSize = true;
        infoLabel.ForeColor = System.Drawing.Color.DarkSlateGray;
        infoLabel.Location = new System.Drawing.Point(0, 200);
        infoLabel.MaximumSize = new System.Drawing.Size(400, 0);
        infoLabel.Visible = false;
        activateButton.Location = new System.Drawing.Point(0, 240);
        activateButton.Size = new System.Drawing.Size(400, 32);
        activateButton.Text = "Activate";
        removeLicenseLink.AutoSize = true;
        removeLicenseLink.Location = new System.Drawing.Point(0, 285);
        removeLicenseLink.Text = "Remove license and activate again";
        signOutLink.AutoSize = true;
        signOutLink.Location = new System.Drawing.Point(0, 310);
        signOutLink.Text = "Sign out";
        busyProgressBar.Location = new System.Drawing.Point(0, 350);
        busyProgressBar.Size = new System.Drawing.Size(400, 8);
        busyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.Add(formPanel);
        Name = "LicenseActivationView";
        Size = new System.Drawing.Size(960, 640);
        formPanel.ResumeLayout(false);
        formPanel.PerformLayout();
        ResumeLayout(false);
    }
}
