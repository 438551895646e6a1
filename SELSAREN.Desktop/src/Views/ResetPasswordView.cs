/*
 * Builds a fixed-position form in InitializeComponent, then applies visual tab order, then binds
 * it to the view model. The three text boxes write into the view model as the user types. The view
 * model's error, message and busy properties drive the labels and progress bar. The reset button
 * and back link only run view model commands; OnNavigatedTo can seed the code before the user
 * starts.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

/// <summary>
/// The second half of a password reset: the code from the mail and the new password twice. Built
/// like ForgotPasswordView, which navigates here.
/// </summary>
public class ResetPasswordView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly ResetPasswordViewModel _viewModel;

    private IContainer? components = null;
    private Panel formPanel = null!;
    private Label titleLabel = null!;
    private Label subtitleLabel = null!;
    private Label tokenLabel = null!;
    private TextBox tokenTextBox = null!;
    private Label tokenErrorLabel = null!;
    private Label newPasswordLabel = null!;
    private TextBox newPasswordTextBox = null!;
    private Label newPasswordErrorLabel = null!;
    private Label confirmPasswordLabel = null!;
    private TextBox confirmPasswordTextBox = null!;
    private Label confirmPasswordErrorLabel = null!;
    private Button resetButton = null!;
    private Label errorLabel = null!;
    private LinkLabel backLink = null!;
    private ProgressBar busyProgressBar = null!;

    public ResetPasswordView(ResetPasswordViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        // Tab order is taken from the controls' on-screen positions, so it must run after
        // InitializeComponent has placed them.
        WinFormsTabOrder.ApplyVisualOrder(this);
        WireViewModel();
    }

    public IButtonControl DefaultAction => resetButton;

    /// <summary>
    /// A code handed over by the caller fills the token box; without one the user types it.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        if (parameter is string token)
        {
            // Setting the view model property fills the box through the binding below. Any
            // non-string parameter, null included, leaves the current token untouched.
            _viewModel.Token = token;
        }
    }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes each keystroke into the view model at once, instead of waiting
        // for focus to leave the box.
        tokenTextBox.DataBindings.Add("Text", _viewModel, nameof(ResetPasswordViewModel.Token),
            false, DataSourceUpdateMode.OnPropertyChanged);
        newPasswordTextBox.DataBindings.Add("Text", _viewModel, nameof(ResetPasswordViewModel.NewPassword),
            false, DataSourceUpdateMode.OnPropertyChanged);
        confirmPasswordTextBox.DataBindings.Add("Text", _viewModel, nameof(ResetPasswordViewModel.ConfirmPassword),
            false, DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindFieldErrorLabel(tokenErrorLabel, _viewModel,
            () => _viewModel.TokenError, nameof(ResetPasswordViewModel.TokenError));
        WinFormsViewBinding.BindFieldErrorLabel(newPasswordErrorLabel, _viewModel,
            () => _viewModel.NewPasswordError, nameof(ResetPasswordViewModel.NewPasswordError));
        WinFormsViewBinding.BindFieldErrorLabel(confirmPasswordErrorLabel, _viewModel,
            () => _viewModel.ConfirmPasswordError, nameof(ResetPasswordViewModel.ConfirmPasswordError));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(ResetPasswordViewModel.ErrorMessage), nameof(ResetPasswordViewModel.HasErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel,
            () => _viewModel.IsBusy,
            nameof(ResetPasswordViewModel.IsBusy));

        // Awaited so an exception from the reset surfaces on the UI thread instead of being lost.
        resetButton.Click += async (_, _) => await _viewModel.ResetCommand.ExecuteAsync(null);
        backLink.LinkClicked += (_, _) => _viewModel.BackToLoginCommand.Execute(null);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out one field from its top offset: the label at top, the box at top + 18 and the error
    /// line at top + 44. The fields start 70 apart, so the token field at 90 puts its error at 134,
    /// before the next label at 160.
    /// </summary>
    private static void PlaceField(Label label, string text, TextBox textBox, Label errorLabel, int top, bool isPassword)
    {
        label.AutoSize = true;
        label.Location = new Point(0, top);
        label.Text = text;

        textBox.Location = new Point(0, top + 18);
        textBox.Size = new Size(400, 23);
        textBox.UseSystemPasswordChar = isPassword;

        errorLabel.AutoSize = true;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(0, top + 44);
        errorLabel.MaximumSize = new Size(400, 0);
        errorLabel.Visible = false;
    }

    /// <summary>
    /// The panel is anchored to no edge, so it keeps its offset from the centre as the view
    /// resizes. At the 960 × 640 design size the 420 × 520 panel sits at ((960 − 420)/2, (640 −
    /// 520)/2) = (270, 60), which is centred.
    /// </summary>
    private void InitializeComponent()
    {
        formPanel = new Panel();
        titleLabel = new Label();
        subtitleLabel = new Label();
        tokenLabel = new Label();
        tokenTextBox = new TextBox();
        tokenErrorLabel = new Label();
        newPasswordLabel = new Label();
        newPasswordTextBox = new TextBox();
        newPasswordErrorLabel = new Label();
        confirmPasswordLabel = new Label();
        confirmPasswordTextBox = new TextBox();
        confirmPasswordErrorLabel = new Label();
        resetButton = new Button();
        errorLabel = new Label();
        backLink = new LinkLabel();
        busyProgressBar = new ProgressBar();
        formPanel.SuspendLayout();
        SuspendLayout();

        formPanel.Anchor = AnchorStyles.None;
        formPanel.Controls.AddRange(new Control[]
        {
            busyProgressBar, backLink, errorLabel, resetButton,
            confirmPasswordErrorLabel, confirmPasswordTextBox, confirmPasswordLabel,
            newPasswordErrorLabel, newPasswordTextBox, newPasswordLabel,
            tokenErrorLabel, tokenTextBox, tokenLabel, subtitleLabel, titleLabel
        });
        formPanel.Location = new Point(270, 60);
        formPanel.Size = new Size(420, 520);

        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold);
        titleLabel.Location = new Point(0, 0);
        titleLabel.Text = "Reset password";

        subtitleLabel.ForeColor = SystemColors.GrayText;
        subtitleLabel.Location = new Point(0, 40);
        subtitleLabel.Size = new Size(400, 35);
        subtitleLabel.Text = "Enter the reset code from the email and choose a new password.";

        PlaceField(tokenLabel, "Reset code *", tokenTextBox, tokenErrorLabel, 90, isPassword: false);
        PlaceField(newPasswordLabel, "New password *", newPasswordTextBox, newPasswordErrorLabel, 160, isPassword: true);
        PlaceField(confirmPasswordLabel, "Confirm password *", confirmPasswordTextBox, confirmPasswordErrorLabel, 230, isPassword: true);

        resetButton.Location = new Point(0, 305);
        resetButton.Size = new Size(400, 32);
        resetButton.Text = "Reset password";

        errorLabel.AutoSize = true;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(0, 350);
        errorLabel.MaximumSize = new Size(400, 0);
        errorLabel.Visible = false;

        backLink.AutoSize = true;
        backLink.Location = new Point(0, 400);
        backLink.Text = "Back to sign in";

        busyProgressBar.Location = new Point(0, 435);
        busyProgressBar.Size = new Size(400, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(formPanel);
        Name = "ResetPasswordView";
        Size = new Size(960, 640);
        formPanel.ResumeLayout(false);
        formPanel.PerformLayout();
        ResumeLayout(false);
    }
}
