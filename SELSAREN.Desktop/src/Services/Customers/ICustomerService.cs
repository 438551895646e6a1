/*
 * Finds, searches, creates, updates and changes the status of customers, using a mobile number as
 * a lookup key alongside the id. SearchAsync pages with skip and take, which default to the first
 * 100 matches. CountAsync takes the same query and status filters to give the total.
 */
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Customers;

public interface ICustomerService
{
    Task<Customer?> FindByMobileAsync(string mobileNumber, CancellationToken cancellationToken = default);
    Task<Customer?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerListItem>> SearchAsync(
        string? query,
        CustomerStatus? status,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default);
    Task<int> CountAsync(string? query, CustomerStatus? status, CancellationToken cancellationToken = default);
    Task<Result<Customer>> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default);
    Task<Result<Customer>> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default);
    Task<Result> SetStatusAsync(Guid id, CustomerStatus status, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only displayName and mobileNumber are required; email and language default to null, and
    /// status defaults to Active.
    /// </summary>
    Task<Result<Customer>> UpsertByMobileAsync(
        string displayName,
        string mobileNumber,
        string? email = null,
        string? preferredLanguage = null,
        CustomerStatus status = CustomerStatus.Active,
        CancellationToken cancellationToken = default);
}
