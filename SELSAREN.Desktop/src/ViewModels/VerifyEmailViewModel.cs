/*
 * Runs a two-step email verification screen. First the user asks for a verification message for an
 * email address, and on success the token entry is shown. Then the user submits the token, and on
 * success the view moves to the login view. Each command clears the earlier messages and field
 * errors and validates only the field it needs. It also sets IsBusy around the authentication call
 * and turns service failures or thrown exceptions into ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Validation;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class VerifyEmailViewModel : ObservableObject
{
    private readonly IAuthenticationService authenticationService;
    private readonly INavigationService navigationService;
    private readonly IExceptionManager exceptionManager;
    private readonly VerifyEmailResendValidator resendValidator;
    private readonly VerifyEmailTokenValidator tokenValidator;

    public VerifyEmailViewModel(
        IAuthenticationService authenticationService,
        INavigationService navigationService,
        IExceptionManager exceptionManager,
        VerifyEmailResendValidator resendValidator,
        VerifyEmailTokenValidator tokenValidator)
    {
        this.authenticationService = authenticationService;
        this.navigationService = navigationService;
        this.exceptionManager = exceptionManager;
        this.resendValidator = resendValidator;
        this.tokenValidator = tokenValidator;

        // Starting both strings empty rather than null means the commands never call Trim on a
        // null value before any input arrives.
        _email = string.Empty;
        _token = string.Empty;
    }

    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private string _token;

    [ObservableProperty]
    private string? _emailError;

    [ObservableProperty]
    private string? _tokenError;

    /// <summary>
    /// HasErrorMessage has no backing field, so this attribute raises its change notice whenever
    /// ErrorMessage changes, letting bindings on it update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfoMessage))]
    private string? _infoMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isTokenEntryVisible;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasInfoMessage => !string.IsNullOrWhiteSpace(InfoMessage);

    /// <summary>
    /// A null or non-string parameter keeps the current Email. The screen is still reset to the
    /// email step, with the token, errors and messages cleared.
    /// </summary>
    public void ApplyParameter(object? parameter)
    {
        if (parameter is string email)
        {
            Email = email;
        }

        IsTokenEntryVisible = false;
        Token = string.Empty;
        ClearFieldErrors();
        ErrorMessage = null;
        InfoMessage = null;
    }

    [RelayCommand]
    private async Task ResendAsync()
    {
        ClearFieldErrors();
        ErrorMessage = null;
        InfoMessage = null;

        // Only the Email entry of the validator's results is shown. GetValueOrDefault yields null
        // if that key is missing.
        if (!FormValidator.TryValidate(resendValidator, this, out IReadOnlyDictionary<string, string> errors))
        {
            EmailError = errors.GetValueOrDefault(nameof(Email));
            return;
        }

        IsBusy = true;
        try
        {
            SELSAREN.Shared.Results.Result result = await authenticationService
                .ResendVerificationEmailAsync(Email.Trim());

            if (result.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(result.Error);
                return;
            }

            // The same message appears whether or not the account exists, and any success shows
            // the token entry.
            InfoMessage = "If an account exists for that email, a verification message has been sent.";
            IsTokenEntryVisible = true;
        }
        catch (Exception exception)
        {
            ErrorMessage = exceptionManager.Handle(exception, "ResendVerification");
        }
        finally
        {
            // This runs on the early failure return and on exceptions, so IsBusy is reset on every
            // path.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        ClearFieldErrors();
        ErrorMessage = null;
        InfoMessage = null;

        if (!FormValidator.TryValidate(tokenValidator, this, out IReadOnlyDictionary<string, string> errors))
        {
            TokenError = errors.GetValueOrDefault(nameof(Token));
            return;
        }

        IsBusy = true;
        try
        {
            SELSAREN.Shared.Results.Result result = await authenticationService
                .VerifyEmailAsync(Token.Trim());

            if (result.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(result.Error);
                return;
            }

            // Only a successful result leaves this screen. On failure the token entry stays
            // visible for another try.
            navigationService.NavigateTo<LoginView>();
        }
        catch (Exception exception)
        {
            ErrorMessage = exceptionManager.Handle(exception, "VerifyEmail");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToLogin()
    {
        navigationService.NavigateTo<LoginView>();
    }

    /// <summary>
    /// Both field errors are cleared because each command sets only its own field's error.
    /// </summary>
    private void ClearFieldErrors()
    {
        EmailError = null;
        TokenError = null;
    }
}
