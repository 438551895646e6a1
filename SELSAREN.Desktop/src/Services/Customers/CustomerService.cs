/*
 * Stores and looks up customers in the local database, and each call opens and disposes its own
 * context from the factory. Reads use no-tracking queries. Writes load or create the entity, check
 * the mobile number, copy the fields through Apply and save once. Search and count share one
 * filter, so a page total agrees with the rows listed. Expected failures come back as Result
 * errors: validation for a number with no digits, conflict for a number held by another customer,
 * and not-found for an unknown id.
 */
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Customers;

/// <summary>
/// The mobile number is the customer's key: it is stored as digits only, so the same number typed
/// with spaces, dashes or a leading + finds the same customer in the editor, the importer and a
/// send.
/// </summary>
public sealed class CustomerService : ICustomerService
{
    /// <summary>
    /// A factory rather than one shared context, so no tracked entity outlives the call that loaded
    /// it.
    /// </summary>
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public CustomerService(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Keeps the ASCII digits only, e.g. "+91 98765-43210" gives "919876543210"; an empty result
    /// tells the importer that the cell held no number at all. The same rule as the WhatsApp link's.
    /// </summary>
    public static string NormalizeMobile(string? mobileNumber) => WhatsAppDeepLink.NormalizePhone(mobileNumber);

    public async Task<Customer?> FindByMobileAsync(string mobileNumber, CancellationToken cancellationToken = default)
    {
        var mobile = NormalizeMobile(mobileNumber);
        // A value with no digits, such as " - ", returns null without querying, so it can never
        // match a stored customer.
        if (mobile.Length == 0)
        {
            return null;
        }

        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The stored number is already digits only, so an exact comparison with the normalised
        // input is enough. The entity comes back untracked, and changing it saves nothing until it
        // goes through UpdateAsync.
        return await db.Customers.AsNoTracking().FirstOrDefaultAsync(customer => customer.MobileNumber == mobile, cancellationToken);
    }

    public async Task<Customer?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Customers.AsNoTracking().FirstOrDefaultAsync(customer => customer.Id == id, cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerListItem>> SearchAsync(
        string? query,
        CustomerStatus? status,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        // The projection runs inside the query, so WorkItemCount is counted by the database and
        // the work items themselves are never loaded.
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Name, then mobile, orders the pages the same way on every call; skip and take are kept
        // in range as the work item list does.
        return await ApplySearchFilters(db, query, status)
            .OrderBy(customer => customer.DisplayName)
            .ThenBy(customer => customer.MobileNumber)
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 500))
            .Select(customer => new CustomerListItem
            {
                Id = customer.Id,
                DisplayName = customer.DisplayName,
                MobileNumber = customer.MobileNumber,
                Email = customer.Email,
                Status = customer.Status,
                WorkItemCount = customer.WorkItems.Count()
            })
            .ToListAsync(cancellationToken);
    }

    public async Task<int> CountAsync(string? query, CustomerStatus? status, CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The same filters as SearchAsync without ordering or paging, so the total matches the
        // rows a pager walks through.
        return await ApplySearchFilters(db, query, status).CountAsync(cancellationToken);
    }

    public async Task<Result<Customer>> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // A null customer id means any customer already holding this number is a conflict.
        var mobile = await CheckMobileAsync(db, request.MobileNumber, null, cancellationToken);
        if (mobile.IsFailure)
        {
            return Result.Failure<Customer>(mobile.Error);
        }

        // The id is set here, so the returned customer carries it once the save succeeds.
        var customer = new Customer { Id = Guid.NewGuid() };
        Apply(customer, request.DisplayName, mobile.Value, request.Email, request.PreferredLanguage, request.Status);
        db.Customers.Add(customer);
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success(customer);
    }

    public async Task<Result<Customer>> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // This load is tracked, unlike the reads, so the changes Apply makes are picked up by
        // SaveChangesAsync.
        var customer = await db.Customers.FirstOrDefaultAsync(item => item.Id == request.Id, cancellationToken);
        if (customer is null)
        {
            return Result.Failure<Customer>(NotFound());
        }

        // Passing the customer's own id leaves that customer out of the duplicate check, so
        // keeping the same number is not a conflict. An unknown id is reported before any mobile
        // error.
        var mobile = await CheckMobileAsync(db, request.MobileNumber, request.Id, cancellationToken);
        if (mobile.IsFailure)
        {
            return Result.Failure<Customer>(mobile.Error);
        }

        // Here e-mail and language go through as given, so a blank value clears the stored one to
        // null.
        Apply(customer, request.DisplayName, mobile.Value, request.Email, request.PreferredLanguage, request.Status);
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success(customer);
    }

    public async Task<Result> SetStatusAsync(Guid id, CustomerStatus status, CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var customer = await db.Customers.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (customer is null)
        {
            return Result.Failure(NotFound());
        }

        // Only the status changes here; the mobile number and the other fields are not checked
        // again.
        customer.Status = status;
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result<Customer>> UpsertByMobileAsync(
        string displayName,
        string mobileNumber,
        string? email = null,
        string? preferredLanguage = null,
        CustomerStatus status = CustomerStatus.Active,
        CancellationToken cancellationToken = default)
    {
        var mobile = NormalizeMobile(mobileNumber);
        if (mobile.Length == 0)
        {
            return Result.Failure<Customer>(MobileRequired());
        }

        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The match is on the normalised digits, so "+91 98765-43210" and "919876543210" update
        // the same row. That row is the only holder of the number, so no separate duplicate check
        // is needed.
        var customer = await db.Customers.FirstOrDefaultAsync(item => item.MobileNumber == mobile, cancellationToken);
        if (customer is null)
        {
            // The new entity is added before Apply, so for a new customer the e-mail and language
            // fallbacks read that fresh entity's own values.
            customer = new Customer { Id = Guid.NewGuid() };
            db.Customers.Add(customer);
        }

        // An import row without e-mail or language keeps what the customer already has; the
        // optional parameters mean "not supplied" here, unlike UpdateAsync.
        Apply(
            customer,
            displayName,
            mobile,
            string.IsNullOrWhiteSpace(email) ? customer.Email : email,
            string.IsNullOrWhiteSpace(preferredLanguage) ? customer.PreferredLanguage : preferredLanguage,
            status);
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success(customer);
    }

    private static IQueryable<Customer> ApplySearchFilters(DesktopDbContext db, string? query, CustomerStatus? status)
    {
        var customers = db.Customers.AsNoTracking();
        if (status is not null)
        {
            customers = customers.Where(customer => customer.Status == status.Value);
        }

        // Name and e-mail match the text as typed; the mobile matches its digits, since numbers
        // are stored without separators.
        var text = query?.Trim() ?? string.Empty;
        // A query such as "abc" gives empty digits and turns the mobile branch off, while "98765
        // 43210" gives "9876543210" and matches any stored number containing it.
        var digits = NormalizeMobile(text);
        // An empty or whitespace-only query adds no text filter and returns every customer of the
        // chosen status, or every customer when no status is given.
        if (text.Length > 0)
        {
            customers = customers.Where(customer =>
                customer.DisplayName.Contains(text)
                || (customer.Email != null && customer.Email.Contains(text))
                || (digits.Length > 0 && customer.MobileNumber.Contains(digits)));
        }

        return customers;
    }

    /// <summary>
    /// Returns the normalised number, or why it cannot be this customer's key: no digits, or the
    /// number of another customer.
    /// </summary>
    private static async Task<Result<string>> CheckMobileAsync(
        DesktopDbContext db,
        string mobileNumber,
        Guid? customerId,
        CancellationToken cancellationToken)
    {
        var mobile = NormalizeMobile(mobileNumber);
        if (mobile.Length == 0)
        {
            return Result.Failure<string>(MobileRequired());
        }

        // The comparison is made against the normalised value, so the same number typed with
        // separators is still found as taken.
        var taken = await db.Customers.AnyAsync(
            customer => customer.MobileNumber == mobile && customer.Id != customerId,
            cancellationToken);
        return taken
            ? Result.Failure<string>(new Error(DesktopErrorCodes.DuplicateCustomer, "Another customer already has this mobile number.", ErrorType.Conflict))
            : Result.Success(mobile);
    }

    private static void Apply(Customer customer, string displayName, string mobile, string? email, string? preferredLanguage, CustomerStatus status)
    {
        // Callers pass the mobile number already normalised. A blank or whitespace-only e-mail or
        // language is stored as null, never as an empty string.
        customer.DisplayName = displayName.Trim();
        customer.MobileNumber = mobile;
        customer.Email = string.IsNullOrWhiteSpace(email) ? null : email!.Trim();
        customer.PreferredLanguage = string.IsNullOrWhiteSpace(preferredLanguage) ? null : preferredLanguage!.Trim();
        customer.Status = status;
    }

    private static Error MobileRequired() => new("validation_error", "Mobile number is required.", ErrorType.Validation);

    private static Error NotFound() => new("customer_not_found", "Customer was not found.", ErrorType.NotFound);
}
