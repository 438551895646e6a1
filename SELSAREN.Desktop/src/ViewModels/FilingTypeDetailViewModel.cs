/*
 * Backs a form that either creates or edits one filing type. The caller passes a navigation
 * parameter to ApplyParameterAsync. A Guid loads that record from the catalog into the bound
 * properties and locks the code, while anything else resets the form to blank create defaults.
 * SaveAsync sends the fields through the catalog's upsert and goes back to the filing types list
 * on success, and Cancel goes there directly.
 */
using System.Collections.Generic;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class FilingTypeDetailViewModel : ObservableObject
{
    private readonly IFilingTypeCatalog _filingTypeCatalog;
    private readonly INavigationService _navigationService;
    private readonly IExceptionManager _exceptionManager;
    /// <summary>
    /// Null while creating and set only from a loaded record; it is sent as the upsert Id, so a
    /// null Id means a new entry.
    /// </summary>
    private Guid? _id;

    [ObservableProperty]
    private string _pageTitle = "New filing type";

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private bool _isCodeReadOnly;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _paymentFrequency = "Monthly";

    [ObservableProperty]
    private int _defaultMonth = DateTime.Today.Month;

    [ObservableProperty]
    private int _dayOfMonth = DateTime.Today.Day;

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    public FilingTypeDetailViewModel(
        IFilingTypeCatalog filingTypeCatalog,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        _filingTypeCatalog = filingTypeCatalog;
        _navigationService = navigationService;
        _exceptionManager = exceptionManager;
        FrequencyOptions = ["Monthly", "Quarterly", "Yearly"];
        // Month names come from the current culture's MMMM format and only the month part is used,
        // so 3 becomes "March" in English.
        MonthOptions = Enumerable.Range(1, 12)
            .Select(month => new MonthOption(month, new DateOnly(2026, month, 1).ToString("MMMM")))
            .ToList();
    }

    /// <summary>
    /// The comparison ignores case, so a stored "yearly" also shows the month picker.
    /// </summary>
    public bool ShowMonthPicker => string.Equals(
        PaymentFrequency, "Yearly", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<string> FrequencyOptions { get; }

    public IReadOnlyList<MonthOption> MonthOptions { get; }

    /// <summary>
    /// ShowMonthPicker is computed, so it needs its own change notice whenever PaymentFrequency
    /// changes.
    /// </summary>
    partial void OnPaymentFrequencyChanged(string value) =>
        OnPropertyChanged(nameof(ShowMonthPicker));

    public async Task ApplyParameterAsync(object? parameter)
    {
        ErrorMessage = null;

        // A null or non-Guid parameter means create mode.
        if (parameter is not Guid id)
        {
            ResetForCreate();
            return;
        }

        IsBusy = true;

        try
        {
            var filing = await _filingTypeCatalog.GetByIdAsync(id);

            // ResetForCreate does not touch ErrorMessage, so the not-found message stays visible
            // on the blank create form.
            if (filing is null)
            {
                ErrorMessage = "Filing type was not found.";
                ResetForCreate();
                return;
            }

            _id = filing.Id;
            PageTitle = "Edit " + filing.Name;
            Code = filing.Code;
            IsCodeReadOnly = true;
            Name = filing.Name;
            Description = filing.Description ?? string.Empty;
            // A blank or whitespace frequency falls back to Monthly, and a missing month or day
            // falls back to today's.
            PaymentFrequency = string.IsNullOrWhiteSpace(filing.DefaultPaymentFrequency)
                ? "Monthly"
                : filing.DefaultPaymentFrequency!;
            DefaultMonth = filing.DefaultMonth ?? DateTime.Today.Month;
            DayOfMonth = filing.DefaultDayOfMonth ?? DateTime.Today.Day;
            IsActive = filing.IsActive;
        }
        catch (Exception ex)
        {
            // The manager turns the exception into the text shown on the form; fields set before
            // the throw keep their new values.
            ErrorMessage = _exceptionManager.Handle(ex, "FilingTypeDetail.Load");
        }
        finally
        {
            IsBusy = false;
            // Raised on every load outcome so bound views re-read picker visibility, since the
            // changed hook fires only when the frequency value differs.
            OnPropertyChanged(nameof(ShowMonthPicker));
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = null;
        IsBusy = true;

        try
        {
            // DefaultMonth is sent only for a Yearly frequency and is otherwise null; SortOrder is
            // always 0 from this form.
            var result = await _filingTypeCatalog.UpsertAsync(new UpsertFilingTypeLocalRequest
            {
                Id = _id,
                Code = Code,
                Name = Name,
                Description = Description,
                DefaultPaymentFrequency = PaymentFrequency,
                DefaultMonth = ShowMonthPicker ? DefaultMonth : null,
                DefaultDayOfMonth = DayOfMonth,
                IsActive = IsActive,
                SortOrder = 0
            });

            // On a failed result the user stays on the form and sees the catalog's message instead
            // of navigating away.
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }

            _navigationService.NavigateTo<FilingTypesView>();
        }
        catch (Exception ex)
        {
            ErrorMessage = _exceptionManager.Handle(ex, "FilingTypeDetail.Save");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _navigationService.NavigateTo<FilingTypesView>();

    /// <summary>
    /// Used both for a new entry and after a failed lookup; it unlocks the code field and restores
    /// the same defaults as the field initializers.
    /// </summary>
    private void ResetForCreate()
    {
        _id = null;
        PageTitle = "New filing type";
        Code = string.Empty;
        IsCodeReadOnly = false;
        Name = string.Empty;
        Description = string.Empty;
        PaymentFrequency = "Monthly";
        DefaultMonth = DateTime.Today.Month;
        DayOfMonth = DateTime.Today.Day;
        IsActive = true;
        OnPropertyChanged(nameof(ShowMonthPicker));
    }
}
