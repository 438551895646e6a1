/*
 * Drives the forgot-password screen. It validates the entered email, asks the authentication
 * service to send reset instructions, and on success shows a neutral notice and navigates to the
 * reset-password view. ApplyParameter lets navigation prefill the email before SendAsync runs.
 * Validation errors, service failures and exceptions each surface through their own message
 * property.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Validation;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;

namespace SELSAREN.Desktop.ViewModels;

public partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;
    private readonly IValidator<ForgotPasswordViewModel> _validator;

    [ObservableProperty] private string _email;
    [ObservableProperty] private string? _emailError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfoMessage))]
    private string? _infoMessage;

    [ObservableProperty] private bool _isBusy;

    public ForgotPasswordViewModel(
        IAuthenticationService authenticationService,
        INavigationService navigationService,
        IExceptionManager exceptionManager,
        IValidator<ForgotPasswordViewModel> validator)
    {
        _authenticationService = authenticationService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        _validator = validator;
        _email = string.Empty;
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasInfoMessage => !string.IsNullOrWhiteSpace(InfoMessage);

    /// <summary>
    /// Only a string parameter is applied. Any other value, including null, leaves the current
    /// email as it is.
    /// </summary>
    public void ApplyParameter(object? parameter)
    {
        if (parameter is string email)
        {
            Email = email;
        }
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // All messages are cleared first, so text from a previous attempt never lingers beside the
        // new result.
        EmailError = null;
        ErrorMessage = null;
        InfoMessage = null;

        // On validation failure only the Email entry is shown, or null if the validator reported
        // none for it. No service call is made and IsBusy is never set.
        if (!FormValidator.TryValidate(_validator, this, out var errors))
        {
            EmailError = errors.GetValueOrDefault(nameof(Email));
            return;
        }

        IsBusy = true;

        try
        {
            // The email is trimmed only for the request, while the validator above checked the
            // untrimmed value.
            var result = await _authenticationService.ForgotPasswordAsync(Email.Trim());

            if (result.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(result.Error);
                return;
            }

            // The same wording is used whether or not the account exists, so the message reveals
            // nothing about registered addresses.
            InfoMessage = "If an account exists for that email, password reset instructions have been sent.";

            _navigationService.NavigateTo<ResetPasswordView>();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "ForgotPassword");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToLogin() =>
        _navigationService.NavigateTo<LoginView>();
}
