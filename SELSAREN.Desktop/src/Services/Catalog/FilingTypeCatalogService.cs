/*
 * Reads and edits the locally cached filing-type catalog for a module, and sends local edits on to
 * the platform through the catalog upload service. Each method opens its own short-lived database
 * context from the factory, so no tracked entities are shared between calls. Read methods
 * normalize the module code with ModuleTypes.TryNormalize and return an empty list or null when it
 * is not recognised. Write methods take the module from the current session and accept only CA.
 * Both write methods save before calling upload, which receives only the row's Id, not the entity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Services.Catalog;
/// <summary>
/// Read-only display projection of a cached filing-type row, built by MapListItem; the last two
/// properties are computed from the copied values and are not stored.
/// </summary>
public sealed class FilingTypeListItem
{
    public Guid Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string? DefaultPaymentFrequency { get; init; }

    public int? DefaultMonth { get; init; }

    public int? DefaultDayOfMonth { get; init; }

    public int SortOrder { get; init; }

    public bool IsActive { get; init; }

    public bool IsLocallyModified { get; init; }
    /// <summary>
    /// Compares case-insensitively, so a row coded "ab12" counts as seeded if "AB12" is in the CA
    /// seed list.
    /// </summary>
    public bool IsSeededCode => FilingTypeCodes.AllForCa.Contains(Code, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty when no day is set. With a month it shows a day and month, for example "05 Apr"; the
    /// month abbreviation follows the current culture. Without a month it shows an ordinal day, for
    /// example "22nd".
    /// </summary>
    public string DeadlineDisplay
    {
        get
        {
            if (DefaultDayOfMonth is not { } day)
            {
                return string.Empty;
            }

            if (DefaultMonth is { } month)
            {
                // The fixed year is not a leap year, so the day is clamped to that month's length;
                // month 2 with day 31 gives Math.Min(31, 28) = 28, shown as "28 Feb". This avoids
                // an exception for day/month pairs that NormalizeSchedule accepts.
                var date = new DateOnly(2026, month, Math.Min(day, DateTime.DaysInMonth(2026, month)));
                return date.ToString("dd MMM");
            }

            return $"{day}{DaySuffix(day)}";
        }
    }

    /// <summary>
    /// 11, 12 and 13 are checked first because their last digit would otherwise give "11st", "12nd"
    /// and "13rd". Inputs are 1–31 once NormalizeSchedule has validated them.
    /// </summary>
    private static string DaySuffix(int day) =>
        day is 11 or 12 or 13
            ? "th"
            : (day % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th"
            };
}

/// <summary>
/// Input for UpsertAsync: a null Id creates a row, and a set Id updates that row. Code is read only
/// on create.
/// </summary>
public sealed class UpsertFilingTypeLocalRequest
{
    public Guid? Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string? DefaultPaymentFrequency { get; init; }

    public int? DefaultMonth { get; init; }

    public int? DefaultDayOfMonth { get; init; }

    public int SortOrder { get; init; }

    public bool IsActive { get; init; } = true;

    /// <summary>
    /// When true, which is the default, UpsertAsync uploads the saved row and reports an upload
    /// failure as its own failure.
    /// </summary>
    public bool UploadToPlatform { get; init; } = true;
}

public sealed class FilingTypeCatalogService : IFilingTypeCatalog
{
    /// <summary>
    /// A factory is used instead of a single context so each call gets and disposes its own
    /// context.
    /// </summary>
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly ISessionService _sessionService;
    private readonly ICatalogUploadService _catalogUploadService;

    public FilingTypeCatalogService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        ISessionService sessionService,
        ICatalogUploadService catalogUploadService)
    {
        _dbContextFactory = dbContextFactory;
        _sessionService = sessionService;
        _catalogUploadService = catalogUploadService;
    }

   public async Task<IReadOnlyList<FilingTypeCache>> ListAsync(
        string moduleType,
        CancellationToken cancellationToken = default)
    {
        // An unrecognised module gives an empty list rather than an error.
        if (!ModuleTypes.TryNormalize(moduleType, out var normalized))
        {
            return Array.Empty<FilingTypeCache>();
        }

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Only active rows are returned, ordered by SortOrder and then Name; AsNoTracking is used
        // because the rows are not edited.
        return await dbContext.FilingTypeCache.AsNoTracking()
            .Where(entry => entry.ModuleType == normalized && entry.IsActive)
            .OrderBy(entry => entry.SortOrder)
            .ThenBy(entry => entry.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike ListAsync, this includes inactive rows so they can be shown and reactivated. It falls
    /// back to the session's module when none is passed.
    /// </summary>
    public async Task<IReadOnlyList<FilingTypeListItem>> ListAllAsync(
        string? moduleType = null,
        CancellationToken cancellationToken = default)
    {
        var normalized = moduleType ?? _sessionService.Current.ModuleType;
        // TryNormalize writes back into the same variable, so the query uses the canonical module
        // code, not the raw input.
        if (string.IsNullOrWhiteSpace(normalized) ||
            !ModuleTypes.TryNormalize(normalized, out normalized))
        {
            return Array.Empty<FilingTypeListItem>();
        }

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await dbContext.FilingTypeCache.AsNoTracking()
            .Where(entry => entry.ModuleType == normalized)
            .OrderBy(entry => entry.SortOrder)
            .ThenBy(entry => entry.Name)
            .ToListAsync(cancellationToken);

        return rows.Select(MapListItem).ToList();
    }

    public async Task<IReadOnlyList<FilingTypeCache>> ListForCurrentModuleAsync(
        CancellationToken cancellationToken = default)
    {
        // Blank session module is checked here; ListAsync still runs its own normalization.
        var moduleType = _sessionService.Current.ModuleType;
        if (string.IsNullOrWhiteSpace(moduleType))
        {
            return Array.Empty<FilingTypeCache>();
        }

        return await ListAsync(moduleType, cancellationToken);
    }

    public async Task<FilingTypeCache?> GetByCodeAsync(
        string moduleType,
        string code,
        CancellationToken cancellationToken = default)
    {
        if (!ModuleTypes.TryNormalize(moduleType, out var normalizedModule) ||
            string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Trimmed and upper-cased the same way NormalizeCode stores new codes, because the query
        // compares with plain equality; " ab12 " looks up "AB12".
        var normalizedCode = code.Trim().ToUpperInvariant();
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await dbContext.FilingTypeCache.AsNoTracking()
            .FirstOrDefaultAsync(
                entry => entry.ModuleType == normalizedModule && entry.Code == normalizedCode,
                cancellationToken);
    }

    public async Task<FilingTypeListItem?> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entry = await dbContext.FilingTypeCache.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken);

        return entry is null ? null : MapListItem(entry);
    }

    public async Task<Result<Guid>> UpsertAsync(
        UpsertFilingTypeLocalRequest request,
        CancellationToken cancellationToken = default)
    {
        // Module comes from the session, not the request, and must normalize to CA.
        var moduleType = _sessionService.Current.ModuleType;
        if (string.IsNullOrWhiteSpace(moduleType) ||
            !ModuleTypes.TryNormalize(moduleType, out var normalizedModule) ||
            !string.Equals(normalizedModule, "CA", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<Guid>(
                new Error("validation_error", "Filing types apply only to the CA module."));
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Result.Failure<Guid>(
                new Error("validation_error", "Name is required."));
        }

        // Schedule is validated before the context is opened, so bad input never touches the
        // database.
        var scheduleResult = NormalizeSchedule(
            request.DefaultPaymentFrequency,
            request.DefaultMonth,
            request.DefaultDayOfMonth);
        if (scheduleResult.IsFailure)
        {
            return Result.Failure<Guid>(scheduleResult.Error);
        }

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        FilingTypeCache entry;

        // On update, Code and ModuleType are left unchanged; only the editable fields are
        // overwritten.
        if (request.Id is { } existingId)
        {
            // Loaded with tracking (no AsNoTracking) so the property changes below are saved by
            // SaveChangesAsync.
            var existing = await dbContext.FilingTypeCache
                .FirstOrDefaultAsync(item => item.Id == existingId, cancellationToken);
            if (existing is null)
            {
                return Result.Failure<Guid>(
                    new Error("filing_type_not_found", "Filing type was not found.", ErrorType.NotFound));
            }

            existing.Name = request.Name.Trim();
            existing.Description = string.IsNullOrWhiteSpace(request.Description)
                ? null
                : request.Description.Trim();
            existing.SortOrder = request.SortOrder;
            existing.IsActive = request.IsActive;
            existing.DefaultPaymentFrequency = scheduleResult.Value.Item1;
            existing.DefaultMonth = scheduleResult.Value.Item2;
            existing.DefaultDayOfMonth = scheduleResult.Value.Item3;
            // Marks the row as edited locally, as opposed to received from the platform.
            existing.IsLocallyModified = true;
            entry = existing;
        }
        else
        {
            var codeResult = NormalizeCode(request.Code);
            if (codeResult.IsFailure)
            {
                return Result.Failure<Guid>(codeResult.Error);
            }

            // Duplicate check is per module, on the normalized code, so "ab12" conflicts with an
            // existing "AB12".
            var codeExists = await dbContext.FilingTypeCache.AnyAsync(
                item => item.ModuleType == normalizedModule && item.Code == codeResult.Value,
                cancellationToken);
            if (codeExists)
            {
                return Result.Failure<Guid>(
                    new Error("duplicate_filing_type", $"Filing type '{codeResult.Value}' already exists."));
            }

            // Cast to int? so MaxAsync returns null instead of throwing on an empty module, which
            // then becomes 0.
            var maxSort = await dbContext.FilingTypeCache
                .Where(item => item.ModuleType == normalizedModule)
                .Select(item => (int?)item.SortOrder)
                .MaxAsync(cancellationToken) ?? 0;

            // Rows created here have no platform origin, shown by an empty SourcePlatformId and no
            // SourceVersion. A SortOrder of 0 or less is replaced by the next slot: with a current
            // maximum of 7 it becomes 8, and in an empty module it becomes 1.
            entry = new FilingTypeCache
            {
                Id = Guid.NewGuid(),
                SourcePlatformId = Guid.Empty,
                SourceVersion = null,
                IsLocallyModified = true,
                ModuleType = normalizedModule!,
                Code = codeResult.Value!,
                Name = request.Name.Trim(),
                Description = string.IsNullOrWhiteSpace(request.Description)
                    ? null
                    : request.Description.Trim(),
                SortOrder = request.SortOrder > 0 ? request.SortOrder : maxSort + 1,
                IsActive = request.IsActive,
                DefaultPaymentFrequency = scheduleResult.Value.Item1,
                DefaultMonth = scheduleResult.Value.Item2,
                DefaultDayOfMonth = scheduleResult.Value.Item3,
            };
            dbContext.FilingTypeCache.Add(entry);
        }

        // The save is committed before the upload, so an upload failure returns Failure while the
        // local change stays stored.
        await dbContext.SaveChangesAsync(cancellationToken);

        if (request.UploadToPlatform)
        {
            var upload = await _catalogUploadService.UploadFilingTypeAsync(entry.Id, cancellationToken);
            if (upload.IsFailure)
            {
                return Result.Failure<Guid>(upload.Error!);
            }
        }

        return Result.Success(entry.Id);
    }

    /// <summary>
    /// Soft delete: the row is kept and only marked inactive, so ListAsync stops returning it while
    /// ListAllAsync still shows it. The upload here runs on every call, with no opt-out flag.
    /// </summary>
    public async Task<Result> DeactivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entry = await dbContext.FilingTypeCache
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (entry is null)
        {
            return Result.Failure(
                new Error("filing_type_not_found", "Filing type was not found.", ErrorType.NotFound));
        }

        entry.IsActive = false;
        entry.IsLocallyModified = true;

        await dbContext.SaveChangesAsync(cancellationToken);

        var upload = await _catalogUploadService.UploadFilingTypeAsync(entry.Id, cancellationToken);
        return upload.IsFailure ? Result.Failure(upload.Error!) : Result.Success();
    }

    private static FilingTypeListItem MapListItem(FilingTypeCache entry) =>
        new()
        {
            Id = entry.Id,
            Code = entry.Code,
            Name = entry.Name,
            Description = entry.Description,
            DefaultPaymentFrequency = entry.DefaultPaymentFrequency,
            DefaultMonth = entry.DefaultMonth,
            DefaultDayOfMonth = entry.DefaultDayOfMonth,
            SortOrder = entry.SortOrder,
            IsActive = entry.IsActive,
            IsLocallyModified = entry.IsLocallyModified,
        };

    /// <summary>
    /// Applied after upper-casing, so letters are accepted in any case, but hyphens, spaces inside
    /// the code, and non-ASCII letters are rejected; "AB-1" fails.
    /// </summary>
    private static readonly Regex CodePattern = new("^[A-Z0-9]{1,50}$", RegexOptions.Compiled);

    private static Result<string> NormalizeCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return Result.Failure<string>(
                new Error("validation_error", "Code is required."));
        }

        var normalized = code.Trim().ToUpperInvariant();
        if (!CodePattern.IsMatch(normalized))
        {
            return Result.Failure<string>(
                new Error("validation_error", "Code must be 1–50 uppercase letters or digits."));
        }

        return Result.Success(normalized);
    }

    /// <summary>
    /// Each part is optional: a null frequency, month or day passes, because the range patterns do
    /// not match null.
    /// </summary>
    private static Result<(string? Frequency, int? Month, int? Day)> NormalizeSchedule(
        string? frequency,
        int? month,
        int? day)
    {
        string? normalizedFrequency = null;
        if (!string.IsNullOrWhiteSpace(frequency))
        {
            var trimmed = frequency.Trim();
            // Matching ignores case and surrounding spaces but stores canonical casing, so "
            // quarterly " becomes "Quarterly".
            normalizedFrequency =
                trimmed.Equals("Monthly", StringComparison.OrdinalIgnoreCase) ? "Monthly" :
                trimmed.Equals("Quarterly", StringComparison.OrdinalIgnoreCase) ? "Quarterly" :
                trimmed.Equals("Yearly", StringComparison.OrdinalIgnoreCase) ? "Yearly" :
                null;

            if (normalizedFrequency is null)
            {
                return Result.Failure<(string?, int?, int?)>(
                    new Error("validation_error", "Frequency must be Monthly, Quarterly, or Yearly."));
            }
        }

        if (month is < 1 or > 12)
        {
            return Result.Failure<(string?, int?, int?)>(
                new Error("validation_error", "Month must be between 1 and 12."));
        }

        // Day is checked only against 1–31, not against the month, so February 31 is accepted;
        // DeadlineDisplay clamps it when shown.
        if (day is < 1 or > 31)
        {
            return Result.Failure<(string?, int?, int?)>(
                new Error("validation_error", "Day of month must be between 1 and 31."));
        }

        return Result.Success((normalizedFrequency, month, day));
    }
}
