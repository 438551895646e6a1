/*
 * Connects the login form to a LoginViewModel. The email box uses two-way WinForms data binding,
 * while the password box is kept in sync by hand in both directions. The error labels and progress
 * bar are bound through WinFormsViewBinding helper calls, and a busy state disables the sign-in
 * button and both inputs. Button and link clicks run the view model's commands, and the Load event
 * calls InitializeAsync once the constructor has finished wiring.
 */
using System.ComponentModel;
using SELSAREN.Desktop.Branding;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.ViewModels;

namespace SELSAREN.Desktop.Views;

public partial class LoginView : UserControl, INavigationAware, IDefaultActionView
{
    private readonly LoginViewModel _viewModel;

    public LoginView(LoginViewModel viewModel)
    {
        _viewModel = viewModel;
        // InitializeComponent must run before WireViewModel, because the wiring dereferences the
        // controls that the designer creates.
        InitializeComponent();
        WireViewModel();

        Load += async (_, _) => await _viewModel.InitializeAsync();
    }

    public IButtonControl? DefaultAction => signInButton;

    public void OnNavigatedTo(object? parameter) { }

    private void WireViewModel()
    {
        // OnPropertyChanged pushes each keystroke to Email instead of waiting for the box to lose
        // focus.
        emailTextBox.DataBindings.Add(nameof(emailTextBox.Text),
            _viewModel, nameof(_viewModel.Email),
            false, DataSourceUpdateMode.OnPropertyChanged);

        WinFormsViewBinding.BindFieldErrorLabel(emailErrorLabel, _viewModel, () => _viewModel.EmailError, nameof(_viewModel.EmailError));
        WinFormsViewBinding.BindFieldErrorLabel(passwordErrorLabel, _viewModel, () => _viewModel.PasswordError, nameof(_viewModel.PasswordError));
        WinFormsViewBinding.BindMessageLabel(errorLabel, _viewModel, () => _viewModel.ErrorMessage, () => _viewModel.HasErrorMessage, nameof(_viewModel.ErrorMessage), nameof(_viewModel.HasErrorMessage));
        WinFormsViewBinding.BindVisible(busyProgressBar, _viewModel, () => _viewModel.IsBusy, nameof(_viewModel.IsBusy));

        // Each keystroke copies the text into Password; OnViewModelPropertyChanged handles the
        // other direction.
        passwordTextBox.TextChanged += (_, _) => _viewModel.Password = passwordTextBox.Text;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        signInButton.Click += async (_, _) => await _viewModel.SignInCommand.ExecuteAsync(null);
        forgotPasswordLink.LinkClicked += (_, _) => _viewModel.GoToForgotPasswordCommand.Execute(null);
        verifyEmailLink.LinkClicked += (_, _) => _viewModel.GoToVerifyEmailCommand.Execute(null);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skips the write when the text already matches, so a change that came from typing is not
        // written back into the box.
        if (e.PropertyName == nameof(LoginViewModel.Password) && passwordTextBox.Text != _viewModel.Password)
            passwordTextBox.Text = _viewModel.Password;

        if (e.PropertyName == nameof(LoginViewModel.IsBusy))
        {
            signInButton.Enabled = !_viewModel.IsBusy;
            emailTextBox.Enabled = !_viewModel.IsBusy;
            passwordTextBox.Enabled = !_viewModel.IsBusy;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }
}
