/*
 * Plain data shapes for customers: a list row carrying a customer's work item count, and create
 * and update request bodies that carry the same contact fields. Every property is init-only, so
 * values are fixed once the object initializer finishes.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Customers;

public sealed class CustomerListItem
{
    public Guid Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string MobileNumber { get; init; } = string.Empty;
    public string? Email { get; init; }
    public CustomerStatus Status { get; init; }
    public int WorkItemCount { get; init; }
}

public sealed class CreateCustomerRequest
{
    public required string DisplayName { get; init; }
    public required string MobileNumber { get; init; }
    public string? Email { get; init; }
    public string? PreferredLanguage { get; init; }
    /// <summary>
    /// A request that leaves Status unset creates the customer as Pending.
    /// </summary>
    public CustomerStatus Status { get; init; } = CustomerStatus.Pending;
}

public sealed class UpdateCustomerRequest
{
    /// <summary>
    /// Update requests must name the customer by Id; everything else mirrors the create request.
    /// </summary>
    public required Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string MobileNumber { get; init; }
    public string? Email { get; init; }
    public string? PreferredLanguage { get; init; }
    public CustomerStatus Status { get; init; } = CustomerStatus.Pending;
}
