/*
 * Drives the license activation screen: it validates the entered key, activates it, registers the
 * device, and then hands control back to the startup service. The three calls run in that order,
 * and a failure at any step stops the sequence and shows a resolved error message. IsBusy is
 * raised for the whole operation. The screen can also wipe the stored license and device
 * registration, or sign the user out.
 */
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Services;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Licensing;
using SELSAREN.Desktop.Validation;
using SELSAREN.Shared.Results;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;

namespace SELSAREN.Desktop.ViewModels;

public partial class LicenseActivationViewModel : ObservableObject
{
    private readonly ILicensingService licensingService;
    private readonly IDeviceRegistrationService deviceRegistrationService;
    private readonly IAppStartupService appStartupService;
    private readonly IExceptionManager exceptionManager;
    /// <summary>
    /// Validates this view model itself; only the entry for LicenseKey is read from its results.
    /// </summary>
    private readonly IValidator<LicenseActivationViewModel> validator;

    [ObservableProperty] private string _licenseKey;
    [ObservableProperty] private string? _licenseKeyError;
    /// <summary>
    /// The attribute raises change notification for HasErrorMessage whenever ErrorMessage changes,
    /// because a computed property raises none on its own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInfoMessage))]
    private string? _infoMessage;

    [ObservableProperty] private bool _isBusy;

    public LicenseActivationViewModel(
        ILicensingService licensingService,
        IDeviceRegistrationService deviceRegistrationService,
        IAppStartupService appStartupService,
        IExceptionManager exceptionManager,
        IValidator<LicenseActivationViewModel> validator)
    {
        this.licensingService = licensingService;
        this.deviceRegistrationService = deviceRegistrationService;
        this.appStartupService = appStartupService;
        this.exceptionManager = exceptionManager;
        this.validator = validator;
        // This writes the field directly, so no change notification fires during construction, and
        // the empty value lets ApplyParameter's pre-fill check pass.
        _licenseKey = string.Empty;
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasInfoMessage => !string.IsNullOrWhiteSpace(InfoMessage);

    public void ApplyParameter(object? parameter)
    {
        // A parameter that is an Error becomes the shown message; any other value, including null,
        // is ignored here.
        if (parameter is Error errorParam)
        {
            ErrorMessage = AuthErrorMessages.Resolve(errorParam);
        }

        // Pre-fill license key if one is stored
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            // This runs only when the key is blank, so a key already typed is never overwritten; a
            // null stored key becomes an empty string.
            LicenseKey = licensingService.GetStoredLicenseKey() ?? string.Empty;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Earlier messages are cleared first so stale text from a previous attempt does not
        // remain; a validation failure returns before IsBusy is set.
        LicenseKeyError = null;
        ErrorMessage = null;
        InfoMessage = null;
        if (!FormValidator.TryValidate(validator, this, out var errors))
        {
            // GetValueOrDefault yields null when the validator reported nothing for LicenseKey,
            // which hides the field error.
            LicenseKeyError = errors.GetValueOrDefault(nameof(LicenseKey));
            return;
        }

        IsBusy = true;
        try
        {
            // The key is trimmed so pasted surrounding spaces are not sent.
            var licenseResult = await licensingService.ActivateAsync(LicenseKey.Trim(), CancellationToken.None);
            if (licenseResult.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(licenseResult.Error);
                return;
            }

            // Device registration is attempted only after activation succeeds.
            var registrationResult = await deviceRegistrationService.RegisterAsync(CancellationToken.None);
            if (registrationResult.IsFailure)
            {
                ErrorMessage = AuthErrorMessages.Resolve(registrationResult.Error);
                return;
            }

            // This is reached only when activation and registration both succeeded.
            await appStartupService.ContinueAfterLicensingAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            ErrorMessage = exceptionManager.Handle(ex, "LicenseActivation");
        }
        finally
        {
            // The finally block resets IsBusy on every path, including the early returns after a
            // failed result.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveStoredLicenseAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        LicenseKeyError = null;
        InfoMessage = null;
        try
        {
            // The stored license is cleared before the registration; if ClearRegistrationAsync
            // throws, the license is already gone but LicenseKey and InfoMessage stay unchanged.
            licensingService.ClearStoredLicense();
            await deviceRegistrationService.ClearRegistrationAsync(CancellationToken.None);
            LicenseKey = string.Empty;
            InfoMessage = "Stored license removed. Enter a new license key to activate this device.";
        }
        catch (Exception ex)
        {
            ErrorMessage = exceptionManager.Handle(ex, "LicenseActivation.RemoveStoredLicense");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignOutAsync() =>
        await appStartupService.SignOutAsync(CancellationToken.None);
}
