/*
 * Drives the sign-in screen. InitializeAsync pre-fills the email from the stored "LastEmail"
 * setting. SignInAsync validates the form, calls login, and on failure shows a resolved message,
 * also opening the verify-email screen when the error code is "email_not_verified". On success it
 * applies the session, clears the password and asks the startup service to continue. Two more
 * commands open the forgot-password and verify-email screens and pass along the current email.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Validation;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;

namespace SELSAREN.Desktop.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthenticationService authenticationService;
    private readonly ISessionService sessionService;
    private readonly IAppSettingsStore appSettingsStore;
    private readonly IAppStartupService appStartupService;
    private readonly INavigationService navigationService;
    private readonly IExceptionManager exceptionManager;
    private readonly IValidator<LoginViewModel> validator;

    [ObservableProperty] private string _email;
    /// <summary>
    /// Holds the password as typed; it is cleared only after a successful login.
    /// </summary>
    [ObservableProperty] private string _password;
    [ObservableProperty] private string? _emailError;
    [ObservableProperty] private string? _passwordError;

    /// <summary>
    /// The attribute makes bindings to HasErrorMessage refresh whenever ErrorMessage changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    public LoginViewModel(
        IAuthenticationService authenticationService,
        ISessionService sessionService,
        IAppSettingsStore appSettingsStore,
        IAppStartupService appStartupService,
        INavigationService navigationService,
        IExceptionManager exceptionManager,
        IValidator<LoginViewModel> validator)
    {
        this.authenticationService = authenticationService;
        this.sessionService = sessionService;
        this.appSettingsStore = appSettingsStore;
        this.appStartupService = appStartupService;
        this.navigationService = navigationService;
        this.exceptionManager = exceptionManager;
        this.validator = validator;
        _email = string.Empty;
        _password = string.Empty;
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public async Task InitializeAsync()
    {
        // A missing setting comes back null and becomes an empty string; the result replaces
        // whatever Email held.
        var lastEmail = await appSettingsStore.GetAsync("LastEmail", CancellationToken.None);
        Email = lastEmail ?? string.Empty;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        ClearFieldErrors();
        ErrorMessage = null;

        // Each field error is taken from the dictionary and is null for a field that passed
        // validation.
        if (!FormValidator.TryValidate(validator, this, out var errors))
        {
            EmailError = errors.GetValueOrDefault(nameof(Email));
            PasswordError = errors.GetValueOrDefault(nameof(Password));
            return;
        }

        IsBusy = true;
        try
        {
            // The email is trimmed but the password is sent exactly as typed, since spaces in it
            // may matter.
            var authResult = await authenticationService.LoginAsync(Email.Trim(), Password, CancellationToken.None);
            if (authResult.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(authResult.Error);
                // Navigate to verify-email screen if that's what failed
                if (authResult.Error.Code == "email_not_verified")
                {
                    navigationService.NavigateTo<VerifyEmailView>(Email.Trim());
                }
                return;
            }

            // The session is applied with the login result and the trimmed email before startup
            // continues.
            await sessionService.ApplyAuthenticationAsync(authResult.Value, Email.Trim(), CancellationToken.None);

            // Clear sensitive fields
            Password = string.Empty;

            // If continuing fails, the session is already applied and only the error message is
            // shown.
            var continueResult = await appStartupService.ContinueAfterLoginAsync(CancellationToken.None);
            if (continueResult.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(continueResult.Error);
            }
        }
        catch (Exception ex)
        {
            // Any thrown exception becomes a message through the exception manager under the
            // "Login" context; the finally block always clears IsBusy.
            ErrorMessage = exceptionManager.Handle(ex, "Login");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void GoToForgotPassword() => navigationService.NavigateTo<ForgotPasswordView>(Email);

    [RelayCommand]
    private void GoToVerifyEmail() => navigationService.NavigateTo<VerifyEmailView>(Email);

    // ── validation ────────────────────────────────────────────────────────────

    private void ClearFieldErrors()
    {
        // Only field-level errors are reset; the caller clears ErrorMessage separately.
        EmailError = null;
        PasswordError = null;
    }
}
