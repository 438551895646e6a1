/*
 * Backs a paged customer list. LoadAsync turns the status filter text into an optional status,
 * asks the customer service for a total count and then one page using the base class's Skip and
 * PageSize, and replaces the collection's contents. Searching or changing the filter returns to
 * the first page before reloading. Errors become a message through the exception manager.
 */
using System.Collections.ObjectModel;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Navigation;
using SELSAREN.Desktop.Services.Customers;
using SELSAREN.Desktop.ViewModels.Paging;
using SELSAREN.Desktop.Views;
using SELSAREN.Shared.Contracts.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SELSAREN.Desktop.ViewModels;

public partial class CustomersViewModel : PagedGridViewModel
{
    private readonly ICustomerService customerService;
    private readonly INavigationService navigationService;
    private readonly IExceptionManager exceptionManager;

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private string _statusFilter;

    [ObservableProperty]
    private CustomerListItem? _selectedCustomer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasCustomers;

    public CustomersViewModel(
        ICustomerService customerService,
        INavigationService navigationService,
        IExceptionManager exceptionManager)
    {
        this.customerService = customerService;
        this.navigationService = navigationService;
        this.exceptionManager = exceptionManager;

        _searchText = string.Empty;
        _statusFilter = "All";
        Customers = new ObservableCollection<CustomerListItem>();
        StatusFilters = ["All", "Active", "Inactive"];
    }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public ObservableCollection<CustomerListItem> Customers { get; }

    public IReadOnlyList<string> StatusFilters { get; }

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Any filter text other than "Active" or "Inactive", including "All", gives a null
            // status.
            var status = StatusFilter switch
            {
                "Active" => CustomerStatus.Active,
                "Inactive" => CustomerStatus.Inactive,
                _ => (CustomerStatus?)null
            };

            TotalCount = await customerService.CountAsync(SearchText, status);

            var results = await customerService.SearchAsync(
                SearchText,
                status,
                Skip,
                PageSize);

            // The list is cleared only after both service calls succeed, so a failed call leaves
            // the previous page on screen.
            Customers.Clear();
            foreach (var customer in results)
            {
                Customers.Add(customer);
            }

            // This follows the overall count, not the page. A page past the end returns no rows,
            // but with TotalCount 5 HasCustomers stays true.
            HasCustomers = TotalCount > 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = exceptionManager.Handle(ex, "Customers");
        }
        finally
        {
            // Runs after success and failure alike, so the busy flag always clears.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        ResetPageIndex();
        await LoadAsync();
    }

    [RelayCommand]
    private void NewCustomer()
    {
        navigationService.NavigateTo<CustomerDetailView>();
    }

    [RelayCommand]
    private void OpenCustomer()
    {
        // With nothing selected the command does nothing.
        if (SelectedCustomer is null)
        {
            return;
        }

        navigationService.NavigateTo<CustomerDetailView>(SelectedCustomer.Id);
    }

    partial void OnStatusFilterChanged(string value)
    {
        ResetPageIndex();
        // The task is not awaited; LoadAsync catches its own exceptions and reports them through
        // ErrorMessage.
        _ = LoadAsync();
    }
}
