/*
 * Stores string settings as key/value rows in the desktop database. Each call creates its own
 * context from the factory and disposes it, so no context or tracked row is kept between calls.
 * Reads are untracked; writes look up the row by key and then insert or update it before saving.
 * The public constants are key names for callers to pass as the key.
 */
using Microsoft.EntityFrameworkCore;

namespace SELSAREN.Desktop.Infrastructure.Persistence;

public sealed class AppSettingsStore : IAppSettingsStore
{
    public const string LastTenantIdKey = "LastTenantId";
    public const string LastEmailKey = "LastEmail";
    public const string LastModuleTypeKey = "LastModuleType";
    public const string LastOrganizationNameKey = "LastOrganizationName";
    public const string WhatsAppPhoneNumberIdKey = "WhatsAppApi.PhoneNumberId";
    public const string WhatsAppWabaIdKey = "WhatsAppApi.WabaId";
    public const string DocumentsRootFolderKey = "WhatsAppApi.DocumentsRootFolder";
    public const string WhatsAppInboundPollSecondsKey = "WhatsAppApi.InboundPollSeconds";
    public const string CaSetupCompletedUtcKey = "Ca.SetupCompletedUtc";
    public const string CaDocumentSubmittedKeywordsKey = "Ca.DocumentSubmittedKeywords";

    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;

    public AppSettingsStore(IDbContextFactory<DesktopDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Returns null when no row has the given key; an untracked query is enough because the row is
    /// only read.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var setting = await context.AppSettings.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Key == key, cancellationToken);
        return setting?.Value;
    }

    /// <summary>
    /// Acts as an upsert. Example: the first call with a key inserts a new row, and a later call
    /// with the same key changes that row's value.
    /// </summary>
    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Unlike GetAsync, this query is tracked, so assigning existing.Value below is picked up
        // by SaveChangesAsync and written as an UPDATE.
        var existing = await context.AppSettings.FirstOrDefaultAsync(item => item.Key == key, cancellationToken);
        if (existing is null)
        {
            context.AppSettings.Add(new Persistence.Entities.AppSetting { Key = key, Value = value });
        }
        else
        {
            existing.Value = value;
        }

        await context.SaveChangesAsync(cancellationToken);
    }
}
