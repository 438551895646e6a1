/*
 * Backs one customer form that both creates and edits customers. ApplyParameterAsync picks the
 * mode from the navigation parameter: a Guid is stored and that customer is loaded through the
 * customer service, and anything else resets the fields to a blank Active customer. At save time
 * the stored id decides whether SaveAsync sends a create or an update request. Validator failures
 * go to per-field error properties, while service failures and exceptions go to ErrorMessage. A
 * successful save or a cancel returns to the customers list.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Enums;
using FluentValidation;

namespace SELSAREN.Desktop.ViewModels;

public partial class CustomerDetailViewModel : ObservableObject
{
    private readonly ICustomerService _customerService;
    private readonly INavigationService _navigationService;
    private readonly IValidator<CustomerDetailViewModel> _validator;
    private readonly IExceptionManager _exceptionManager;

    /// <summary>
    /// Null means create mode. Only ApplyParameterAsync sets it, so it must run before SaveAsync
    /// for an edit to happen.
    /// </summary>
    private Guid? _customerId;

    [ObservableProperty]
    private string _pageTitle = "New customer";

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _mobileNumber = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _preferredLanguage = string.Empty;

    /// <summary>
    /// Status is held as an enum member name so it can bind to StatusOptions. SaveAsync parses it
    /// back with Enum.Parse, so a name outside the enum throws there and ends up in ErrorMessage
    /// through the exception manager.
    /// </summary>
    [ObservableProperty]
    private string _status = nameof(CustomerStatus.Active);

    [ObservableProperty]
    private string? _displayNameError;

    [ObservableProperty]
    private string? _mobileNumberError;

    [ObservableProperty]
    private string? _emailError;

    /// <summary>
    /// Raising HasErrorMessage alongside ErrorMessage keeps anything bound to the flag in step with
    /// the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    public CustomerDetailViewModel(
        ICustomerService customerService,
        INavigationService navigationService,
        IValidator<CustomerDetailViewModel> validator,
        IExceptionManager exceptionManager)
    {
        _customerService = customerService;
        _navigationService = navigationService;
        _validator = validator;
        _exceptionManager = exceptionManager;

        // These two names match the default in _status and are names Enum.Parse accepts in
        // SaveAsync.
        StatusOptions = new[] { nameof(CustomerStatus.Active), nameof(CustomerStatus.Inactive) };
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public IReadOnlyList<string> StatusOptions { get; }

    public async Task ApplyParameterAsync(object? parameter)
    {
        // Messages are cleared first so errors from an earlier call do not linger on the newly
        // shown customer.
        ErrorMessage = null;
        ClearFieldErrors();

        if (parameter is Guid id)
        {
            _customerId = id;
            PageTitle = "Edit customer";
            await LoadAsync(id);
            return;
        }

        // Any parameter that is not a Guid, including null, falls through to create mode.
        _customerId = null;
        PageTitle = "New customer";
        DisplayName = string.Empty;
        MobileNumber = string.Empty;
        Email = string.Empty;
        PreferredLanguage = string.Empty;
        Status = nameof(CustomerStatus.Active);
    }

    private async Task LoadAsync(Guid customerId)
    {
        IsBusy = true;
        try
        {
            var customer = await _customerService.GetByIdAsync(customerId);
            // When no customer is found, the fields keep their previous values and _customerId
            // stays set, so a later save still sends an update for that id.
            if (customer is null)
            {
                ErrorMessage = "Customer was not found.";
                return;
            }

            DisplayName = customer.DisplayName;
            MobileNumber = customer.MobileNumber;
            // Null email and language become empty strings, so the bound text fields never receive
            // null.
            Email = customer.Email ?? string.Empty;
            PreferredLanguage = customer.PreferredLanguage ?? string.Empty;
            Status = customer.Status.ToString();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "CustomerDetail");
        }
        finally
        {
            // IsBusy is reset on every path, including the early return for a missing customer.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ClearFieldErrors();
        ErrorMessage = null;

        // The validator checks the view model itself, so error property names are view model
        // property names. Only three of them are routed. When one property has several errors, the
        // last one overwrites the rest.
        var validationResult = await _validator.ValidateAsync(this);
        if (!validationResult.IsValid)
        {
            foreach (var error in validationResult.Errors)
            {
                switch (error.PropertyName)
                {
                    case nameof(DisplayName):
                        DisplayNameError = error.ErrorMessage;
                        break;
                    case nameof(MobileNumber):
                        MobileNumberError = error.ErrorMessage;
                        break;
                    case nameof(Email):
                        EmailError = error.ErrorMessage;
                        break;
                }
            }

            return;
        }

        // IsBusy is raised only once validation has passed, so a failed validation never shows the
        // busy state.
        IsBusy = true;
        try
        {
            var status = Enum.Parse<CustomerStatus>(Status);
            if (_customerId is null)
            {
                var createResult = await _customerService.CreateAsync(new CreateCustomerRequest
                {
                    DisplayName = DisplayName,
                    MobileNumber = MobileNumber,
                    Email = Email,
                    PreferredLanguage = PreferredLanguage,
                    Status = status
                });

                if (createResult.IsFailure)
                {
                    ErrorMessage = createResult.Error.Message;
                    return;
                }
            }
            else
            {
                var updateResult = await _customerService.UpdateAsync(new UpdateCustomerRequest
                {
                    Id = _customerId.Value,
                    DisplayName = DisplayName,
                    MobileNumber = MobileNumber,
                    Email = Email,
                    PreferredLanguage = PreferredLanguage,
                    Status = status
                });

                if (updateResult.IsFailure)
                {
                    ErrorMessage = updateResult.Error.Message;
                    return;
                }
            }

            // Navigation happens only after a successful create or update. Failures return early
            // and leave the user on the form with the message.
            _navigationService.NavigateTo<CustomersView>();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "CustomerDetail.Save");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Edits are dropped without validation or saving.
        _navigationService.NavigateTo<CustomersView>();
    }

    private void ClearFieldErrors()
    {
        DisplayNameError = null;
        MobileNumberError = null;
        EmailError = null;
    }
}
