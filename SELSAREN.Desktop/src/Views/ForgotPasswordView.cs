/*
 * A password-reset request form. The email box writes to the view model's Email. The field error,
 * error and info labels and the busy bar follow view model properties. Send awaits the
 * asynchronous SendCommand, and the back link runs BackToLoginCommand. The navigation parameter
 * goes unchanged to the view model.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public class ForgotPasswordView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly ForgotPasswordViewModel _viewModel;

    private IContainer? components = null;
    private Panel formPanel = null!;
    private Label titleLabel = null!;
    private Label subtitleLabel = null!;
    private Label emailLabel = null!;
    private TextBox emailTextBox = null!;
    private Label emailErrorLabel = null!;
    private Button sendButton = null!;
    private Label errorLabel = null!;
    private Label infoLabel = null!;
    private LinkLabel backLink = null!;
    private ProgressBar busyProgressBar = null!;

    public ForgotPasswordView(ForgotPasswordViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WireViewModel();
    }

    /// <summary>
    /// Send is exposed as the view's default action.
    /// </summary>
    public IButtonControl DefaultAction => sendButton;

    public void OnNavigatedTo(object? parameter)
    {
        // The view model decides what the parameter means, including null.
        _viewModel.ApplyParameter(parameter);
    }

    private void WireViewModel()
    {
        // OnPropertyChanged writes Email on every keystroke instead of when focus is lost.
        emailTextBox.DataBindings.Add("Text", _viewModel, nameof(ForgotPasswordViewModel.Email),
            false, DataSourceUpdateMode.OnPropertyChanged);
        WinFormsViewBinding.BindFieldErrorLabel(emailErrorLabel, _viewModel,
            () => _viewModel.EmailError, nameof(ForgotPasswordViewModel.EmailError));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel,
            () => _viewModel.ErrorMessage,
            () => _viewModel.HasErrorMessage,
            nameof(ForgotPasswordViewModel.ErrorMessage), nameof(ForgotPasswordViewModel.HasErrorMessage));
        WinFormsViewBinding.BindMessageLabel(infoLabel, _viewModel,
            () => _viewModel.InfoMessage,
            () => _viewModel.HasInfoMessage,
            nameof(ForgotPasswordViewModel.InfoMessage), nameof(ForgotPasswordViewModel.HasInfoMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel,
            () => _viewModel.IsBusy,
            nameof(ForgotPasswordViewModel.IsBusy));

        // The handler awaits the command. The busy bar shows its progress through the IsBusy
        // binding.
        sendButton.Click += async (_, _) => await _viewModel.SendCommand.ExecuteAsync(null);
        backLink.LinkClicked += (_, _) => _viewModel.BackToLoginCommand.Execute(null);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// With Anchor set to None the panel keeps its offset from the centre as the view resizes. The
    /// panel starts centred horizontally: 270 + 420/2 = 480, half of 960. Vertically its middle is
    /// at 100 + 200 = 300, which is 20 above the centre at 320.
    /// </summary>
    private void InitializeComponent()
    {
        formPanel = new Panel();
        titleLabel = new Label();
        subtitleLabel = new Label();
        emailLabel = new Label();
        emailTextBox = new TextBox();
        emailErrorLabel = new Label();
        sendButton = new Button();
        errorLabel = new Label();
        infoLabel = new Label();
        backLink = new LinkLabel();
        busyProgressBar = new ProgressBar();
        formPanel.SuspendLayout();
        SuspendLayout();

        formPanel.Anchor = AnchorStyles.None;
        formPanel.Controls.AddRange(new Control[]
        {
            busyProgressBar, backLink, infoLabel, errorLabel, sendButton,
            emailErrorLabel, emailTextBox, emailLabel, subtitleLabel, titleLabel
        });
        formPanel.Location = new Point(270, 100);
        formPanel.Size = new Size(420, 400);

        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold);
        titleLabel.Location = new Point(0, 0);
        titleLabel.Text = "Forgot password";

        subtitleLabel.ForeColor = SystemColors.GrayText;
        subtitleLabel.Location = new Point(0, 40);
        subtitleLabel.Size = new Size(400, 35);
        subtitleLabel.Text = "Enter your account email to receive reset instructions.";

        emailLabel.AutoSize = true;
        emailLabel.Location = new Point(0, 95);
        emailLabel.Text = "Email *";

        emailTextBox.Location = new Point(0, 113);
        emailTextBox.Size = new Size(400, 23);

        emailErrorLabel.AutoSize = true;
        emailErrorLabel.ForeColor = Color.Firebrick;
        emailErrorLabel.Location = new Point(0, 139);
        emailErrorLabel.MaximumSize = new Size(400, 0);
        emailErrorLabel.Visible = false;

        sendButton.Location = new Point(0, 175);
        sendButton.Size = new Size(400, 32);
        sendButton.Text = "Send reset link";

        errorLabel.AutoSize = true;
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(0, 220);
        errorLabel.MaximumSize = new Size(400, 0);
        errorLabel.Visible = false;

        infoLabel.AutoSize = true;
        infoLabel.ForeColor = Color.DarkSlateGray;
        infoLabel.Location = new Point(0, 255);
        infoLabel.MaximumSize = new Size(400, 0);
        infoLabel.Visible = false;

        backLink.AutoSize = true;
        backLink.Location = new Point(0, 300);
        backLink.Text = "Back to sign in";

        busyProgressBar.Location = new Point(0, 335);
        busyProgressBar.Size = new Size(400, 8);
        busyProgressBar.Style = ProgressBarStyle.Marquee;
        busyProgressBar.Visible = false;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(formPanel);
        Name = "ForgotPasswordView";
        Size = new Size(960, 640);
        formPanel.ResumeLayout(false);
        formPanel.PerformLayout();
        ResumeLayout(false);
    }
}
