/*
 * Reads per-module UI field wording from the local ModuleUiVocabularyCache table, opening a fresh
 * context for each call and reading without tracking. The single-field lookups go through
 * FindAsync and fall back to the raw field key when no row exists. Module types pass through
 * ModuleTypes.TryNormalize, and a value it rejects is still queried as its trimmed text. The
 * current module comes from the session first and then from the persisted "LastModuleType"
 * setting, and the result is written back into the session.
 */
using SELSAREN.Desktop.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Shared.Contracts.Constants;

namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>Cache-backed accessor for UI labels supplied by the active module APIs.</summary>
public sealed class ModuleUiVocabularyService(
    IDbContextFactory<DesktopDbContext> dbContextFactory,
    ISessionService sessionService,
    IAppSettingsStore appSettingsStore) : IModuleUiVocabulary
{
    /// <summary>
    /// With no cached row, the caller's key is returned unchanged, so GetLabelAsync("CA", "Pan")
    /// yields "Pan".
    /// </summary>
    public async Task<string> GetLabelAsync(string moduleType, string fieldKey, CancellationToken cancellationToken = default)
        => (await FindAsync(moduleType, fieldKey, cancellationToken))?.Label ?? fieldKey;

    public async Task<string> GetShortLabelAsync(string moduleType, string fieldKey, CancellationToken cancellationToken = default)
    {
        var entry = await FindAsync(moduleType, fieldKey, cancellationToken);
        // Falls back twice: to Label when ShortLabel is blank or whitespace, and to the field key
        // when there is no row at all.
        return entry is null ? fieldKey : (string.IsNullOrWhiteSpace(entry.ShortLabel) ? entry.Label : entry.ShortLabel);
    }

    /// <summary>
    /// Unlike the label methods, this one has no fallback and returns null when no row matches.
    /// </summary>
    public async Task<string?> GetPlaceholderAsync(string moduleType, string fieldKey, CancellationToken cancellationToken = default)
        => (await FindAsync(moduleType, fieldKey, cancellationToken))?.Placeholder;

    public async Task<IReadOnlyDictionary<string, ModuleUiFieldVocabulary>> GetVocabularyAsync(string moduleType, CancellationToken cancellationToken = default)
    {
        if (!ModuleTypes.TryNormalize(moduleType, out var normalized))
        {
            normalized = moduleType.Trim();
        }

        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entries = await dbContext.ModuleUiVocabularyCache
            .AsNoTracking()
            .Where(entry => entry.ModuleType == normalized)
            .ToListAsync(cancellationToken);

        // Keys ignore case, so two rows in one module whose FieldKeys differ only by case would
        // make ToDictionary throw.
        return entries.ToDictionary(
            entry => entry.FieldKey,
            entry => new ModuleUiFieldVocabulary
            {
                FieldKey = entry.FieldKey,
                Label = entry.Label,
                ShortLabel = entry.ShortLabel,
                Placeholder = entry.Placeholder,
                HelpText = entry.HelpText
            },
            StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyDictionary<string, ModuleUiFieldVocabulary>> GetCurrentVocabularyAsync(CancellationToken cancellationToken = default)
    {
        var moduleType = await GetCurrentModuleTypeAsync(cancellationToken);
        // When no module can be resolved, an empty case-insensitive dictionary is returned without
        // touching the database.
        return string.IsNullOrWhiteSpace(moduleType)
            ? new Dictionary<string, ModuleUiFieldVocabulary>(StringComparer.OrdinalIgnoreCase)
            : await GetVocabularyAsync(moduleType, cancellationToken);
    }

    public async Task<string?> GetCurrentModuleTypeAsync(CancellationToken cancellationToken = default)
    {
        if (ModuleTypes.TryNormalize(sessionService.Current.ModuleType, out var current))
        {
            return current;
        }

        // Reached only when the session holds no valid module type; the stored value must also
        // normalise before it is used.
        var last = await appSettingsStore.GetAsync("LastModuleType", cancellationToken);
        if (ModuleTypes.TryNormalize(last, out var normalizedLast))
        {
            // Caching the stored value in the session means later calls return at the first check
            // and skip the settings store.
            sessionService.Current.ModuleType = normalizedLast;
            return normalizedLast;
        }

        // Clears any invalid session value, so callers see null consistently until a module is
        // chosen.
        sessionService.Current.ModuleType = null;
        return null;
    }

    private async Task<ModuleUiVocabularyCache?> FindAsync(string moduleType, string fieldKey, CancellationToken cancellationToken)
    {
        if (!ModuleTypes.TryNormalize(moduleType, out var normalizedModule))
        {
            normalizedModule = moduleType.Trim();
        }

        // The key is trimmed but otherwise compared exactly, and SingleOrDefaultAsync throws if
        // more than one row matches the module and key.
        var normalizedKey = fieldKey.Trim();
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await dbContext.ModuleUiVocabularyCache
            .AsNoTracking()
            .SingleOrDefaultAsync(entry => entry.ModuleType == normalizedModule && entry.FieldKey == normalizedKey, cancellationToken);
    }
}
