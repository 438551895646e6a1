/*
 * Backs a form that resets a password from a typed token plus a new password and its confirmation.
 * The reset command clears the field errors and banner message, then validates the whole view
 * model; on failure it copies each per-field message into its error property and stops. Only a
 * valid form reaches the authentication service, with IsBusy set while the call runs. A failed
 * result or a thrown exception becomes ErrorMessage, while success navigates to the login view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Validation;
using SELSAREN.Desktop.Views;

namespace SELSAREN.Desktop.ViewModels;

/// <summary>
/// Drives the reset-password form: a reset token the user typed in,
/// plus a new password and its confirmation.
/// </summary>
public partial class ResetPasswordViewModel : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;
    private readonly IValidator<ResetPasswordViewModel> _validator;

    [ObservableProperty] private string _token;
    [ObservableProperty] private string _newPassword;
    [ObservableProperty] private string _confirmPassword;

    [ObservableProperty] private string? _tokenError;
    [ObservableProperty] private string? _newPasswordError;
    [ObservableProperty] private string? _confirmPasswordError;

    /// <summary>
    /// Setting this also raises change notification for HasErrorMessage, so bindings to that
    /// computed flag refresh.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty] private bool _isBusy;

    public ResetPasswordViewModel(
        IAuthenticationService authenticationService,
        INavigationService navigationService,
        IExceptionManager exceptionManager,
        IValidator<ResetPasswordViewModel> validator)
    {
        _authenticationService = authenticationService;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        _validator = validator;

        // Starting empty keeps the non-nullable text fields from being null before the user types.
        _token = string.Empty;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
    }

    /// <summary>
    /// A whitespace-only message counts as no message.
    /// </summary>
    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    [RelayCommand]
    private async Task ResetAsync()
    {
        ClearFieldErrors();
        ErrorMessage = null;

        // The errors lookup is keyed by property name; a field with no entry gets null, which
        // clears its error.
        if (!FormValidator.TryValidate(_validator, this, out var errors))
        {
            TokenError = errors.GetValueOrDefault(nameof(Token));
            NewPasswordError = errors.GetValueOrDefault(nameof(NewPassword));
            ConfirmPasswordError = errors.GetValueOrDefault(nameof(ConfirmPassword));
            return;
        }

        IsBusy = true;
        try
        {
            // Only the token is trimmed; the passwords are sent exactly as typed.
            var result = await _authenticationService.ResetPasswordAsync(
                Token.Trim(), NewPassword, ConfirmPassword);

            if (result.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(result.Error);
                return;
            }

            // The password is reset; the user signs in again.
            _navigationService.NavigateTo<LoginView>();
        }
        catch (Exception exception)
        {
            ErrorMessage = _exceptionManager.Handle(exception, "ResetPassword");
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed result.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToLogin() => _navigationService.NavigateTo<LoginView>();

    private void ClearFieldErrors()
    {
        TokenError = null;
        NewPasswordError = null;
        ConfirmPasswordError = null;
    }
}
