/*
 * Entity for a customer with contact details, an optional preferred language, a status that
 * defaults to Active, and the work items that reference it by CustomerId.
 */
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Infrastructure.Persistence.Entities;

public sealed class Customer
{
    public Guid Id { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string MobileNumber { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? PreferredLanguage { get; set; }

    public CustomerStatus Status { get; set; } = CustomerStatus.Active;

    public ICollection<WorkItem> WorkItems { get; set; } = new List<WorkItem>();
}
