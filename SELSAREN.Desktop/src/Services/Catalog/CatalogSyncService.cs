/*
 * Pulls the organization record, templates, reminder profiles, UI vocabulary and filing types from
 * the platform API and merges them into the local desktop database. SyncAsync first refreshes the
 * session's organization name and module type. If the session is then left without a module type,
 * it soft-deletes every local template and workflow definition and stops. Otherwise all four lists
 * must download before one DbContext is opened; each list is merged into its table under one
 * shared sync timestamp, and a single save commits everything. Rows flagged IsLocallyModified keep
 * their edited fields, and helper methods carry those edits across when the platform replaces a
 * template, step or definition.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Shared.Results;
using Constants = SELSAREN.Shared.Contracts.Constants;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.Catalog;

/// <summary>
/// Holds only injected services; each SyncAsync call creates its own DbContext instances from the
/// factory, so no tracked entities carry over from one run to the next.
/// </summary>
public sealed class CatalogSyncService : ICatalogSyncService
{
    /// <summary>
    /// Every GET returns a result object, and IsFailure is checked before Value is read; a null
    /// Value is treated as an empty list by SyncAsync.
    /// </summary>
    private readonly PlatformApiClient apiClient;
    private readonly IDbContextFactory<DesktopDbContext> dbContextFactory;
    /// <summary>
    /// SyncOrganizationModuleTypeAsync writes OrganizationName and ModuleType into the current
    /// session, and SyncAsync reads ModuleType back afterwards to choose between merging and
    /// clearing.
    /// </summary>
    private readonly ISessionService sessionService;
    /// <summary>
    /// Stores the last organization name and module type under the keys LastOrganizationName and
    /// LastModuleType, and writes null when either value is absent.
    /// </summary>
    private readonly IAppSettingsStore appSettingsStore;
    private readonly ILogger<CatalogSyncService> logger;

    public CatalogSyncService(
        PlatformApiClient apiClient,
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        ISessionService sessionService,
        IAppSettingsStore appSettingsStore,
        ILogger<CatalogSyncService> logger)
    {
        this.apiClient = apiClient;
        this.dbContextFactory = dbContextFactory;
        this.sessionService = sessionService;
        this.appSettingsStore = appSettingsStore;
        this.logger = logger;
    }

    /// <summary>
    /// Returns failure only when one of the four catalog downloads fails. A failed organization
    /// refresh is logged, and the run continues with whatever module type the session already had.
    /// When a download fails, nothing has been written, because the DbContext is opened only after
    /// all four succeed.
    /// </summary>
    public async Task<Result> SyncAsync(CancellationToken cancellationToken = default)
    {
        var synced = await SyncOrganizationModuleTypeAsync(cancellationToken);
        if (synced.IsFailure)
        {
            logger.LogWarning("Organization module type sync failed: {Code} {Message}", synced.Error.Code, synced.Error.Message);
        }

        // Checked after the refresh, so an organization whose module type fails normalization
        // clears the catalog in this same run.
        if (string.IsNullOrWhiteSpace(sessionService.Current.ModuleType))
        {
            logger.LogInformation("Organization has no business module type; soft-deleting local module catalog rows.");
            using var cleared = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            // Only templates and workflow definitions are flagged as deleted; the vocabulary and
            // filing-type caches are left unchanged on this path.
            await SoftDeleteAllCatalogAsync(cleared, cancellationToken);
            await cleared.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        // The downloads run one after another and stop at the first failure. For example, if
        // profiles fail, vocabularies and filing types are never requested.
        var templatesResult = await apiClient.GetAsync<IReadOnlyList<TemplateDto>>("/api/v1/templates", cancellationToken);
        if (templatesResult.IsFailure)
        {
            return Result.Failure(templatesResult.Error);
        }

        var profilesResult = await apiClient.GetAsync<IReadOnlyList<ReminderProfileDto>>("/api/v1/reminder-profiles", cancellationToken);
        if (profilesResult.IsFailure)
        {
            return Result.Failure(profilesResult.Error);
        }

        var vocabularyResult = await apiClient.GetAsync<IReadOnlyList<ModuleUiVocabularyEntryDto>>("/api/v1/module-ui-vocabularies", cancellationToken);
        if (vocabularyResult.IsFailure)
        {
            return Result.Failure(vocabularyResult.Error);
        }

        var filingTypesResult = await apiClient.GetAsync<IReadOnlyList<FilingTypeDto>>("/api/v1/filing-types", cancellationToken);
        if (filingTypesResult.IsFailure)
        {
            return Result.Failure(filingTypesResult.Error);
        }

        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // One timestamp serves the whole run. MigrateLocalOverridesFromSupersededDefinitionsAsync
        // relies on every definition touched in this run carrying exactly this value.
        var syncedAt = DateTimeOffset.UtcNow;

        // A null template or profile payload becomes an empty list, so every local row with a
        // SourcePlatformId is then soft-deleted as retired.
        await SyncTemplatesAsync(dbContext, templatesResult.Value ?? [], syncedAt, sessionService.Current.ModuleType, cancellationToken);
        await SyncWorkflowDefinitionsAsync(dbContext, profilesResult.Value ?? [], syncedAt, sessionService.Current.ModuleType, cancellationToken);
        // An empty vocabulary or filing-type list removes nothing, because obsolete rows are
        // pruned only within module types that appear in the payload.
        await SyncVocabularyAsync(dbContext, vocabularyResult.Value ?? [], syncedAt, cancellationToken);
        await SyncFilingTypesAsync(dbContext, filingTypesResult.Value ?? [], syncedAt, cancellationToken);
        // The merge helpers only stage changes on the tracked context, and this single save
        // commits all four merges together.
        await dbContext.SaveChangesAsync(cancellationToken);

        // The counts are raw payload sizes, so entries skipped later for an unparseable id are
        // still counted.
        logger.LogInformation(
            "Catalog sync completed. Templates={TemplateCount}, Profiles={ProfileCount}, Vocabulary={VocabularyCount}, FilingTypes={FilingTypeCount}.",
            templatesResult.Value?.Count ?? 0,
            profilesResult.Value?.Count ?? 0,
            vocabularyResult.Value?.Count ?? 0,
            filingTypesResult.Value?.Count ?? 0);

        return Result.Success();
    }

    /// <summary>
    /// Refreshes the organization's name and module type into the session and the settings store. A
    /// missing or non-GUID OrganizationId yields a validation failure before any request is made,
    /// and the session's previous ModuleType stays untouched.
    /// </summary>
    private async Task<Result> SyncOrganizationModuleTypeAsync(CancellationToken cancellationToken)
    {
        var organizationId = sessionService.Current.OrganizationId;
        if (string.IsNullOrWhiteSpace(organizationId) || !Guid.TryParse(organizationId, out _))
        {
            return Result.Failure(new Error(
                "authentication_required",
                "An authenticated organization context is required.",
                ErrorType.Validation));
        }

        var organization = await apiClient.GetAsync<OrganizationDto>($"/api/v1/organizations/{organizationId}", cancellationToken);
        if (organization.IsFailure)
        {
            return Result.Failure(organization.Error);
        }

        var rawModuleType = organization.Value?.ModuleType;
        // The name is trimmed, and a blank or missing name becomes null; that null is also written
        // to settings, which clears any previously stored name.
        var organizationName = string.IsNullOrWhiteSpace(organization.Value?.Name)
            ? null
            : organization.Value!.Name.Trim();

        sessionService.Current.OrganizationName = organizationName;
        await appSettingsStore.SetAsync("LastOrganizationName", organizationName, cancellationToken);

        // When normalization rejects the value, both the session and the stored module type are
        // cleared and the method still reports success. SyncAsync then takes its catalog-clearing
        // branch.
        if (!Constants.ModuleTypes.TryNormalize(rawModuleType, out var normalizedModuleType))
        {
            sessionService.Current.ModuleType = null;
            await appSettingsStore.SetAsync("LastModuleType", null, cancellationToken);
            return Result.Success();
        }

        // Only the normalized form reaches the session and settings, and SyncTemplatesAsync and
        // SyncWorkflowDefinitionsAsync later compare rows against this value.
        sessionService.Current.ModuleType = normalizedModuleType;
        await appSettingsStore.SetAsync("LastModuleType", normalizedModuleType, cancellationToken);
        logger.LogInformation(
            "Organization module type synced to {ModuleType} for organization {OrganizationId} ({OrganizationName}).",
            normalizedModuleType,
            organizationId,
            organizationName ?? "(unnamed)");

        return Result.Success();
    }

    /// <summary>
    /// Upserts vocabulary entries, matching either the platform id or the (module type, field key)
    /// pair. It then removes saved rows in the payload's module types whose SourcePlatformId is
    /// missing from the payload.
    /// </summary>
    private static async Task SyncVocabularyAsync(
        DesktopDbContext dbContext,
        IReadOnlyList<ModuleUiVocabularyEntryDto> entries,
        DateTimeOffset syncedAt,
        CancellationToken cancellationToken)
    {
        // Built from raw, unnormalized values and deduplicated ignoring case. Entries skipped
        // below for a bad id or a blank field key still add their module type here.
        var syncedModuleTypes = entries
            .Select(entry => entry.ModuleType)
            .Where(moduleType => !string.IsNullOrWhiteSpace(moduleType))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var dto in entries)
        {
            // Entries without a parseable Id, a field key or a module type are not written.
            if (!Guid.TryParse(dto.Id, out var platformId) || string.IsNullOrWhiteSpace(dto.FieldKey) || string.IsNullOrWhiteSpace(dto.ModuleType))
            {
                continue;
            }

            // Falls back to the trimmed raw value, so a module type that normalization does not
            // recognize is still stored.
            if (!Constants.ModuleTypes.TryNormalize(dto.ModuleType, out var moduleType))
            {
                moduleType = dto.ModuleType.Trim();
            }

            // Matches on either key. SingleOrDefaultAsync throws if the platform id and the
            // natural key hit two different rows.
            var local = await dbContext.ModuleUiVocabularyCache
                .SingleOrDefaultAsync(
                    entry => entry.SourcePlatformId == platformId || (entry.ModuleType == moduleType && entry.FieldKey == dto.FieldKey),
                    cancellationToken);

            if (local is null)
            {
                dbContext.ModuleUiVocabularyCache.Add(new ModuleUiVocabularyCache
                {
                    Id = platformId,
                    SourcePlatformId = platformId,
                    SourceVersion = dto.Version,
                    LastSyncedUtc = syncedAt,
                    ModuleType = moduleType,
                    FieldKey = dto.FieldKey,
                    Label = dto.Label,
                    ShortLabel = dto.ShortLabel,
                    Placeholder = dto.Placeholder,
                    HelpText = dto.HelpText
                });
            }
            else
            {
                // An existing non-empty Id is kept, and only Guid.Empty is replaced. A row matched
                // by natural key therefore keeps its local Id while SourcePlatformId is relinked.
                local.Id = local.Id == Guid.Empty ? platformId : local.Id;
                local.SourcePlatformId = platformId;
                local.SourceVersion = dto.Version;
                local.LastSyncedUtc = syncedAt;
                local.ModuleType = moduleType;
                local.FieldKey = dto.FieldKey;
                local.Label = dto.Label;
                local.ShortLabel = dto.ShortLabel;
                local.Placeholder = dto.Placeholder;
                local.HelpText = dto.HelpText;
            }
        }

        // With no module types in the payload nothing is pruned, so an empty or null vocabulary
        // response never wipes the cache.
        if (syncedModuleTypes.Count == 0)
        {
            return;
        }

        // The query runs before saving, so rows added in the loop above are not returned; only
        // previously saved rows can be removed.
        var localEntries = await dbContext.ModuleUiVocabularyCache
            .Where(entry => syncedModuleTypes.Contains(entry.ModuleType))
            .ToListAsync(cancellationToken);

        // Includes ids of entries skipped above for a blank field key, so their existing rows are
        // not pruned.
        var platformIds = entries
            .Select(entry => Guid.TryParse(entry.Id, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToHashSet();

        // Example: the payload has ids {A, B} for module X. A saved X row with SourcePlatformId C
        // is removed, while rows of module Y stay because Y is absent from the payload.
        var obsolete = localEntries
            .Where(entry => !platformIds.Contains(entry.SourcePlatformId))
            .ToList();

        if (obsolete.Count > 0)
        {
            dbContext.ModuleUiVocabularyCache.RemoveRange(obsolete);
        }
    }

    /// <summary>
    /// Follows the same upsert-and-prune pattern as the vocabulary, keyed by platform id or (module
    /// type, code). The difference is that rows marked IsLocallyModified keep their editable
    /// fields.
    /// </summary>
    private static async Task SyncFilingTypesAsync(
        DesktopDbContext dbContext,
        IReadOnlyList<FilingTypeDto> entries,
        DateTimeOffset syncedAt,
        CancellationToken cancellationToken)
    {
        var syncedModuleTypes = entries
            .Select(entry => entry.ModuleType)
            .Where(moduleType => !string.IsNullOrWhiteSpace(moduleType))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var dto in entries)
        {
            if (!Guid.TryParse(dto.Id, out var platformId) || string.IsNullOrWhiteSpace(dto.Code) || string.IsNullOrWhiteSpace(dto.ModuleType))
            {
                continue;
            }

            if (!Constants.ModuleTypes.TryNormalize(dto.ModuleType, out var moduleType))
            {
                moduleType = dto.ModuleType.Trim();
            }

            var local = await dbContext.FilingTypeCache
                .SingleOrDefaultAsync(
                    entry => entry.SourcePlatformId == platformId || (entry.ModuleType == moduleType && entry.Code == dto.Code),
                    cancellationToken);

            if (local is null)
            {
                // New rows start with IsLocallyModified false, so later syncs keep applying
                // platform values until something sets the flag.
                dbContext.FilingTypeCache.Add(new FilingTypeCache
                {
                    Id = platformId,
                    SourcePlatformId = platformId,
                    SourceVersion = dto.Version,
                    LastSyncedUtc = syncedAt,
                    ModuleType = moduleType,
                    Code = dto.Code.Trim(),
                    Name = dto.Name,
                    Description = dto.Description,
                    SortOrder = dto.SortOrder,
                    IsActive = dto.IsActive,
                    IsLocallyModified = false,
                    DefaultPaymentFrequency = dto.DefaultPaymentFrequency,
                    DefaultMonth = dto.DefaultMonth,
                    DefaultDayOfMonth = dto.DefaultDayOfMonth
                });
            }
            else
            {
                // Identity fields always follow the platform, even on rows that have been edited
                // locally.
                local.Id = local.Id == Guid.Empty ? platformId : local.Id;
                local.SourcePlatformId = platformId;
                local.LastSyncedUtc = syncedAt;
                local.ModuleType = moduleType;
                local.Code = dto.Code.Trim();
                // SourceVersion is refreshed even when local edits keep the other fields, so it
                // records the platform version last seen rather than the version the values came
                // from.
                local.SourceVersion = dto.Version;

                // Only apply server values when the record hasn't been locally modified
                if (!local.IsLocallyModified)
                {
                    local.Name = dto.Name;
                    local.Description = dto.Description;
                    local.SortOrder = dto.SortOrder;
                    local.IsActive = dto.IsActive;
                    local.DefaultPaymentFrequency = dto.DefaultPaymentFrequency;
                    local.DefaultMonth = dto.DefaultMonth;
                    local.DefaultDayOfMonth = dto.DefaultDayOfMonth;
                }
            }
        }

        if (syncedModuleTypes.Count == 0)
        {
            return;
        }

        // Obsolete filing types are removed even when IsLocallyModified is set; the flag protects
        // only fields during the update above.
        var localEntries = await dbContext.FilingTypeCache
            .Where(entry => syncedModuleTypes.Contains(entry.ModuleType))
            .ToListAsync(cancellationToken);

        var platformIds = entries
            .Select(entry => Guid.TryParse(entry.Id, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToHashSet();

        var obsolete = localEntries
            .Where(entry => !platformIds.Contains(entry.SourcePlatformId))
            .ToList();

        if (obsolete.Count > 0)
        {
            dbContext.FilingTypeCache.RemoveRange(obsolete);
        }
    }

    /// <summary>
    /// Marks every non-deleted definition and template as deleted without removing rows or steps;
    /// the caller saves afterwards.
    /// </summary>
    private static async Task SoftDeleteAllCatalogAsync(DesktopDbContext dbContext, CancellationToken cancellationToken)
    {
        foreach (var definition in await dbContext.WorkflowDefinitions
                     .Where(definition => !definition.IsDeleted)
                     .ToListAsync(cancellationToken))
        {
            definition.IsDeleted = true;
        }

        foreach (var template in await dbContext.Templates
                     .Where(template => !template.IsDeleted)
                     .ToListAsync(cancellationToken))
        {
            template.IsDeleted = true;
        }
    }

    /// <summary>
    /// Upserts each template that has a parseable id. It then soft-deletes templates the platform
    /// dropped or that belong to a module other than the current one.
    /// </summary>
    private static async Task SyncTemplatesAsync(
        DesktopDbContext dbContext,
        IReadOnlyList<TemplateDto> templates,
        DateTimeOffset syncedAt,
        string? currentModuleType,
        CancellationToken cancellationToken)
    {
        // Only ids that parse are recorded, so a local row linked to a platform template whose id
        // fails to parse counts as retired.
        var syncedIds = new HashSet<Guid>();

        foreach (var dto in templates)
        {
            if (!Guid.TryParse(dto.Id, out var platformTemplateId))
            {
                continue;
            }

            syncedIds.Add(platformTemplateId);
            // The channel is computed before the lookup because both the new-row and update paths
            // feed it into MergeApprovalStatus.
            var channel = ResolvePrimaryChannel(dto);

            var local = await FindExistingTemplateAsync(dbContext, platformTemplateId, cancellationToken);

            if (local is null)
            {
                // For a new row, this searches other rows with the same code, language and module
                // type. It inherits locally edited content from them, plus a source for WhatsApp
                // approval fields.
                var (resolvedContent, localModified, approvalSource) = await ResolveNewTemplateSyncStateAsync(
                    dbContext,
                    dto,
                    platformTemplateId,
                    cancellationToken);

                // Templates always get SourceVersion 1. Meta fields come from the DTO and fall
                // back to the approval source when the DTO leaves them blank.
                dbContext.Templates.Add(new Template
                {
                    Id = platformTemplateId,
                    SourcePlatformId = platformTemplateId,
                    SourceVersion = 1,
                    IsLocallyModified = localModified,
                    LastSyncedUtc = syncedAt,
                    ModuleType = dto.ModuleType,
                    Channel = channel,
                    Language = dto.Language,
                    Code = dto.Code,
                    Name = dto.Title,
                    Content = resolvedContent,
                    IsDeleted = false,
                    MetaTemplateName = CoalesceNonEmpty(dto.MetaTemplateName, approvalSource?.MetaTemplateName),
                    MetaCategory = string.IsNullOrWhiteSpace(dto.MetaCategory) ? "UTILITY" : dto.MetaCategory,
                    WhatsAppApprovalStatus = MergeApprovalStatus(channel, dto.WhatsAppApprovalStatus, approvalSource?.WhatsAppApprovalStatus),
                    MetaRejectionReason = CoalesceNonEmpty(dto.MetaRejectionReason, approvalSource?.MetaRejectionReason),
                    LastSubmittedUtc = MergeLastSubmittedUtc(dto.LastSubmittedUtc, approvalSource?.LastSubmittedUtc),
                    MetaLanguage = string.IsNullOrWhiteSpace(dto.MetaLanguage) ? dto.Language : dto.MetaLanguage,
                    MetaParameterNames = CoalesceNonEmpty(dto.MetaParameterNames, approvalSource?.MetaParameterNames)
                });

                continue;
            }

            // An existing row has its descriptive fields overwritten and IsDeleted cleared, so a
            // template that reappears in the payload is restored.
            local.SourcePlatformId = platformTemplateId;
            local.SourceVersion = 1;
            local.LastSyncedUtc = syncedAt;
            local.ModuleType = dto.ModuleType;
            local.Channel = channel;
            local.Language = dto.Language;
            local.Code = dto.Code;
            local.Name = dto.Title;
            local.IsDeleted = false;
            // A non-blank local Meta value survives a blank platform value. A non-blank platform
            // value always replaces the local one.
            local.MetaTemplateName = CoalesceNonEmpty(dto.MetaTemplateName, local.MetaTemplateName);
            // A blank platform category becomes UTILITY on every sync, replacing any local
            // category.
            local.MetaCategory = string.IsNullOrWhiteSpace(dto.MetaCategory) ? "UTILITY" : dto.MetaCategory;
            // Keeps whichever status is further along. For example, platform Pending (rank 2) with
            // local Rejected (rank 3) keeps Rejected.
            local.WhatsAppApprovalStatus = MergeApprovalStatus(channel, dto.WhatsAppApprovalStatus, local.WhatsAppApprovalStatus);
            local.MetaRejectionReason = CoalesceNonEmpty(dto.MetaRejectionReason, local.MetaRejectionReason);
            // The later of the platform and local submission times wins.
            local.LastSubmittedUtc = MergeLastSubmittedUtc(dto.LastSubmittedUtc, local.LastSubmittedUtc);
            local.MetaLanguage = string.IsNullOrWhiteSpace(dto.MetaLanguage) ? dto.Language : dto.MetaLanguage;
            local.MetaParameterNames = CoalesceNonEmpty(dto.MetaParameterNames, local.MetaParameterNames);

            // Only apply server content when the record hasn't been locally modified
            if (!local.IsLocallyModified)
            {
                // Only Content is protected by the flag; every Meta and descriptive field above is
                // updated regardless.
                local.Content = dto.Content;
            }
        }

        // Runs after the loop so that every id synced in this call is already in syncedIds.
        await SoftDeleteRetiredTemplatesAsync(dbContext, syncedIds, currentModuleType, cancellationToken);
    }

    private static async Task SoftDeleteRetiredTemplatesAsync(
        DesktopDbContext dbContext,
        HashSet<Guid> syncedIds,
        string? currentModuleType,
        CancellationToken cancellationToken)
    {
        foreach (var template in await dbContext.Templates
                     .Where(template => !template.IsDeleted)
                     .ToListAsync(cancellationToken))
        {
            // Rows without a SourcePlatformId are never retired for being absent from the payload;
            // they can only be retired by the module check.
            var retiredFromSync = template.SourcePlatformId is { } sourceId && !syncedIds.Contains(sourceId);
            // Case-insensitive module comparison. For example, with current module X, a template
            // of module Y is soft-deleted even though the platform just sent it.
            var wrongOrganizationModule = !string.IsNullOrWhiteSpace(currentModuleType)
                && !string.Equals(template.ModuleType, currentModuleType, StringComparison.OrdinalIgnoreCase);

            if (retiredFromSync || wrongOrganizationModule)
            {
                template.IsDeleted = true;
            }
        }
    }

    /// <summary>
    /// An Id match wins over a SourcePlatformId match, and the second query runs only when the
    /// first finds nothing.
    /// </summary>
    private static async Task<Template?> FindExistingTemplateAsync(
        DesktopDbContext dbContext,
        Guid platformTemplateId,
        CancellationToken cancellationToken)
    {
        // Covers rows migrated from the development seed catalog (random local Id, SourcePlatformId remains null)
        // plus normal sync rows (Id == SourcePlatformId == platform id).
        return await dbContext.Templates.FirstOrDefaultAsync(
                   template => template.Id == platformTemplateId,
                   cancellationToken)
               ?? await dbContext.Templates.FirstOrDefaultAsync(
                   template => template.SourcePlatformId == platformTemplateId,
                   cancellationToken);
    }

    /// <summary>
    /// Whitespace counts as empty. For example, (" ", "abc") gives "abc", and the fallback is
    /// returned as-is even if it is itself null or blank.
    /// </summary>
    private static string? CoalesceNonEmpty(string? preferred, string? fallback)
    {
        return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
    }

    /// <summary>
    /// Returns the content to use, whether that content came from a local edit, and the row to
    /// inherit Meta approval fields from. All three are drawn from rows with the same code,
    /// language and module type under a different Id; those rows are not modified here.
    /// </summary>
    private static async Task<(string? Content, bool LocalModified, Template? ApprovalSource)> ResolveNewTemplateSyncStateAsync(
        DesktopDbContext dbContext,
        TemplateDto dto,
        Guid platformTemplateId,
        CancellationToken cancellationToken)
    {
        // Offline Test seed used random local Ids and never set SourcePlatformId; migrate overrides by platform Id.
        var candidates = await dbContext.Templates
            .Where(template =>
                template.Id != platformTemplateId &&
                template.Code == dto.Code &&
                template.Language == dto.Language &&
                template.ModuleType == dto.ModuleType)
            .ToListAsync(cancellationToken);

        // The latest-synced locally modified candidate supplies the content, and its modified
        // state carries over to the new row.
        var localModified = candidates
            .Where(template => template.IsLocallyModified)
            .OrderByDescending(template => template.LastSyncedUtc)
            .FirstOrDefault();

        // A candidate counts as an approval source if it has a Meta template name or has moved
        // past Draft. Ties are broken by latest submission, then progress, then latest
        // sync.
        var approvalSource = candidates
            .Where(template => !string.IsNullOrWhiteSpace(template.MetaTemplateName)
                || ApprovalProgress(template.WhatsAppApprovalStatus) > ApprovalProgress(WhatsAppApprovalStatus.Draft))
            .OrderByDescending(template => template.LastSubmittedUtc)
            .ThenByDescending(template => ApprovalProgress(template.WhatsAppApprovalStatus))
            .ThenByDescending(template => template.LastSyncedUtc)
            .FirstOrDefault();

        // With no edited candidate, the platform content is used and the new row is not marked as
        // modified.
        var content = localModified?.Content ?? dto.Content;
        // The approval source is chosen in memory, where a null LastSubmittedUtc sorts below any
        // value. A candidate that was never submitted therefore ranks after any submitted one.
        return (content, localModified is not null, approvalSource);
    }

    /// <summary>
    /// Runs in four phases in a fixed order. It upserts each profile with its steps, migrates
    /// overrides from superseded definitions, removes those definitions, then soft-deletes retired
    /// or wrong-module ones.
    /// </summary>
    private static async Task SyncWorkflowDefinitionsAsync(
        DesktopDbContext dbContext,
        IReadOnlyList<ReminderProfileDto> profiles,
        DateTimeOffset syncedAt,
        string? currentModuleType,
        CancellationToken cancellationToken)
    {
        // Holds only ids that parsed, and the removal and soft-delete phases use it to tell synced
        // definitions from the rest.
        var syncedProfileIds = new HashSet<Guid>();
        var syncedDefinitions = new List<WorkflowDefinition>();

        foreach (var profile in profiles)
        {
            if (!Guid.TryParse(profile.Id, out var platformProfileId))
            {
                continue;
            }

            syncedProfileIds.Add(platformProfileId);

            // Definitions are looked up by Id, or by the platform id a local upload recorded (the
            // first match, as older syncs may have left a copy under each). A definition with a
            // different Id but the same module and name is handled as superseded below.
            var definition = await dbContext.WorkflowDefinitions
                .Include(item => item.Steps)
                .ThenInclude(step => step.Template)
                .FirstOrDefaultAsync(item => item.Id == platformProfileId || item.SourcePlatformId == platformProfileId, cancellationToken);

            if (definition is null)
            {
                // New definitions take the platform id as both Id and SourcePlatformId.
                definition = new WorkflowDefinition { Id = platformProfileId, SourcePlatformId = platformProfileId };
                dbContext.WorkflowDefinitions.Add(definition);
            }

            // Reassigned on found rows too, so a definition matched only by Id also becomes linked
            // to the platform id.
            definition.SourcePlatformId = platformProfileId;
            definition.SourceVersion = profile.Version;
            definition.LastSyncedUtc = syncedAt;
            definition.ModuleType = profile.ModuleType;
            definition.FilingTypeCode = string.IsNullOrWhiteSpace(profile.FilingTypeCode)
                ? null
                : profile.FilingTypeCode.Trim();
            definition.Name = profile.Name;
            definition.Description = profile.Description;
            // Version and SourceVersion both take the profile version.
            definition.Version = profile.Version;
            definition.IsDefault = profile.IsDefault;

            // Only apply server IsActive when the definition hasn't been locally modified
            if (!definition.IsLocallyModified)
            {
                // IsActive is the only definition field protected by the flag; name, description,
                // filing type and default flag always follow the platform.
                definition.IsActive = profile.IsActive;
            }

            // Clears any earlier soft delete, including one made by SoftDeleteAllCatalogAsync when
            // the organization had no module type.
            definition.IsDeleted = false;

            // Steps are synced before the definition is queued for override migration, so the
            // migration pairs against the freshly synced steps.
            await SyncStepsAsync(dbContext, definition, profile, syncedAt, cancellationToken);
            syncedDefinitions.Add(definition);
        }

        // Overrides are migrated once every profile is applied, so live definitions that share a
        // module type and name carry this run's sync time and are not treated as superseded.
        foreach (var definition in syncedDefinitions)
        {
            // Definitions removed later are still tracked and loaded at this point, so their steps
            // can still be read here.
            await MigrateLocalOverridesFromSupersededDefinitionsAsync(dbContext, definition, cancellationToken);
        }

        // Removal is staged after migration and before the soft-delete pass; all of it commits
        // with SyncAsync's single save.
        await RemoveSupersededDefinitionsAsync(dbContext, syncedProfileIds, profiles, cancellationToken);

        // Reminder profiles are organization-scoped; remove local copies that belong to another module.
        await SoftDeleteRetiredDefinitionsAsync(dbContext, syncedProfileIds, currentModuleType, cancellationToken);
    }

    /// <summary>
    /// Uses the same retirement rules as for templates. Soft-deleted definitions keep their steps.
    /// </summary>
    private static async Task SoftDeleteRetiredDefinitionsAsync(
        DesktopDbContext dbContext,
        HashSet<Guid> syncedProfileIds,
        string? currentModuleType,
        CancellationToken cancellationToken)
    {
        foreach (var definition in await dbContext.WorkflowDefinitions
                     .Where(definition => !definition.IsDeleted)
                     .ToListAsync(cancellationToken))
        {
            var retiredFromSync = definition.SourcePlatformId is { } sourceId && !syncedProfileIds.Contains(sourceId);
            var wrongOrganizationModule = !string.IsNullOrWhiteSpace(currentModuleType)
                && !string.Equals(definition.ModuleType, currentModuleType, StringComparison.OrdinalIgnoreCase);

            if (retiredFromSync || wrongOrganizationModule)
            {
                definition.IsDeleted = true;
            }
        }
    }

    /// <summary>
    /// Upserts the profile's steps in Sequence order and carries template edits across template
    /// changes. It then removes platform-linked steps the profile no longer lists, after copying
    /// their overrides to replacements at the same Sequence.
    /// </summary>
    private static async Task SyncStepsAsync(
        DesktopDbContext dbContext,
        WorkflowDefinition definition,
        ReminderProfileDto profile,
        DateTimeOffset syncedAt,
        CancellationToken cancellationToken)
    {
        var platformStepIds = new HashSet<Guid>();

        foreach (var stepDto in profile.Steps.OrderBy(step => step.Sequence))
        {
            if (!Guid.TryParse(stepDto.Id, out var platformStepId))
            {
                continue;
            }

            platformStepIds.Add(platformStepId);

            // A missing or unparseable TemplateId becomes null, which unlinks the step from any
            // template.
            var templateId = Guid.TryParse(stepDto.TemplateId, out var templateGuid)
                ? templateGuid
                : (Guid?)null;

            // The step is checked in the loaded collection first, then anywhere in the table, by
            // Id or by the platform id a local upload recorded. A step moved between definitions
            // on the platform keeps its row.
            var existing = definition.Steps.FirstOrDefault(step => step.Id == platformStepId || step.SourcePlatformId == platformStepId)
                ?? await dbContext.WorkflowStepDefinitions
                    .Include(step => step.Template)
                    .FirstOrDefaultAsync(step => step.Id == platformStepId || step.SourcePlatformId == platformStepId, cancellationToken);

            if (existing is null)
            {
                // Adding through definition.Steps makes the new step a replacement candidate for
                // CarryOverLocalStepOverridesAsync within this same call.
                definition.Steps.Add(new WorkflowStepDefinition
                {
                    Id = platformStepId,
                    WorkflowDefinitionId = definition.Id,
                    SourcePlatformId = platformStepId,
                    SourceVersion = profile.Version,
                    IsLocallyModified = false,
                    LastSyncedUtc = syncedAt,
                    Sequence = stepDto.Sequence,
                    OffsetDays = stepDto.OffsetDays,
                    IsActive = true,
                    ActionType = stepDto.ActionType,
                    TemplateId = templateId,
                    StopIfCompleted = stepDto.StopIfCompleted,
                    Name = stepDto.Name,
                    Description = stepDto.Description
                });
                continue;
            }

            // Reassigning WorkflowDefinitionId moves a step found under another definition over to
            // this one.
            existing.WorkflowDefinitionId = definition.Id;
            existing.SourcePlatformId = platformStepId;
            existing.SourceVersion = profile.Version;
            existing.LastSyncedUtc = syncedAt;
            existing.Sequence = stepDto.Sequence;
            existing.ActionType = stepDto.ActionType;
            existing.StopIfCompleted = stepDto.StopIfCompleted;
            existing.Description = stepDto.Description;

            // Captured before the overwrite so that a platform template switch can be detected.
            var previousTemplateId = existing.TemplateId;
            existing.TemplateId = templateId;

            // If the template was changed on the platform, carry over locally modified content to the new template
            if (previousTemplateId != templateId && previousTemplateId is { } oldTmplId && templateId is { } newTmplId)
            {
                // Copies only when the old template was edited locally and the new one was not.
                await CarryOverLocalTemplateContentAsync(dbContext, oldTmplId, newTmplId, cancellationToken);
            }

            // Only apply server values when the step hasn't been locally modified
            if (!existing.IsLocallyModified)
            {
                // Name, OffsetDays and IsActive are the step's editable fields. On unedited steps
                // IsActive is reset to true on every sync.
                existing.Name = stepDto.Name;
                existing.OffsetDays = stepDto.OffsetDays;
                existing.IsActive = true;
            }
        }

        // Only steps in the loaded collection that are linked to a platform id qualify. Local
        // steps with a null SourcePlatformId are kept.
        var obsoleteSteps = definition.Steps
            .Where(step => step.SourcePlatformId is { } sourceId && !platformStepIds.Contains(sourceId))
            .ToList();

        if (obsoleteSteps.Count > 0)
        {
            // Overrides are copied before the obsolete rows are staged for removal.
            await CarryOverLocalStepOverridesAsync(dbContext, definition, obsoleteSteps, platformStepIds, cancellationToken);
            dbContext.WorkflowStepDefinitions.RemoveRange(obsoleteSteps);
        }
    }

    /// <summary>
    /// Pairs each removed step with a synced step at the same Sequence. For example, an edited
    /// obsolete step A at Sequence 2 and a new step B at Sequence 2 give B the name, offset and
    /// active flag of A, and mark both B and the definition as modified.
    /// </summary>
    private static async Task CarryOverLocalStepOverridesAsync(
        DesktopDbContext dbContext,
        WorkflowDefinition definition,
        IReadOnlyList<WorkflowStepDefinition> obsoleteSteps,
        HashSet<Guid> platformStepIds,
        CancellationToken cancellationToken)
    {
        foreach (var obsolete in obsoleteSteps)
        {
            // The replacement must be one of this run's platform steps matched by Id, so a step
            // linked only through SourcePlatformId is not picked.
            var replacement = definition.Steps.FirstOrDefault(step =>
                platformStepIds.Contains(step.Id) && step.Sequence == obsolete.Sequence);

            if (replacement is null)
            {
                continue;
            }

            if (obsolete.IsLocallyModified)
            {
                replacement.Name = obsolete.Name;
                replacement.OffsetDays = obsolete.OffsetDays;
                replacement.IsActive = obsolete.IsActive;
                replacement.IsLocallyModified = true;
                definition.IsLocallyModified = true;
            }

            // Template content is carried over even when the step itself was not edited.
            if (obsolete.TemplateId is { } oldTemplateId && replacement.TemplateId is { } newTemplateId)
            {
                await CarryOverLocalTemplateContentAsync(dbContext, oldTemplateId, newTemplateId, cancellationToken);
                // Re-reads the new template after the copy. Its flag is true either from this copy
                // or from an earlier local edit, and in both cases the step and definition are
                // marked as modified.
                if (replacement.TemplateId is { } carriedTemplateId
                    && (await dbContext.Templates.SingleOrDefaultAsync(
                        template => template.Id == carriedTemplateId,
                        cancellationToken))?.IsLocallyModified == true)
                {
                    replacement.IsLocallyModified = true;
                    definition.IsLocallyModified = true;
                }
            }
        }
    }

    /// <summary>
    /// Copies content from an edited old template to an unedited new one, and never overwrites a
    /// new template that already has local edits; identical ids do nothing.
    /// </summary>
    private static async Task CarryOverLocalTemplateContentAsync(
        DesktopDbContext dbContext,
        Guid oldTemplateId,
        Guid newTemplateId,
        CancellationToken cancellationToken)
    {
        if (oldTemplateId == newTemplateId)
        {
            return;
        }

        var oldTemplate = await dbContext.Templates.SingleOrDefaultAsync(
            template => template.Id == oldTemplateId,
            cancellationToken);

        if (oldTemplate is null || !oldTemplate.IsLocallyModified)
        {
            return;
        }

        var newTemplate = await dbContext.Templates.SingleOrDefaultAsync(
            template => template.Id == newTemplateId,
            cancellationToken);

        if (newTemplate is null || newTemplate.IsLocallyModified)
        {
            return;
        }

        // The modified flag makes SyncTemplatesAsync skip Content on later syncs, so the copied
        // text persists.
        newTemplate.Content = oldTemplate.Content;
        newTemplate.IsLocallyModified = true;
    }

    /// <summary>
    /// Copies step overrides and template edits from definitions with a different Id, the same
    /// module type and name, and an earlier LastSyncedUtc into the freshly synced definition.
    /// </summary>
    private static async Task MigrateLocalOverridesFromSupersededDefinitionsAsync(
        DesktopDbContext dbContext,
        WorkflowDefinition definition,
        CancellationToken cancellationToken)
    {
        // Superseded means a different Id with exactly the same module type and name, not synced
        // in this run. Matching is exact and case-sensitive in the query.
        var supersededDefinitions = (await dbContext.WorkflowDefinitions
            .Include(item => item.Steps)
            .ThenInclude(step => step.Template)
            .Where(item =>
                item.Id != definition.Id &&
                item.ModuleType == definition.ModuleType &&
                item.Name == definition.Name)
            .ToListAsync(cancellationToken))
            .Where(item => item.LastSyncedUtc != definition.LastSyncedUtc)
            .ToList();

        foreach (var superseded in supersededDefinitions)
        {
            foreach (var oldStep in superseded.Steps)
            {
                // Steps are paired by Sequence only. For example, old step 3 maps to the new
                // definition's step 3, and old steps with no counterpart are ignored.
                var newStep = definition.Steps.FirstOrDefault(step => step.Sequence == oldStep.Sequence);
                if (newStep is null)
                {
                    continue;
                }

                if (oldStep.IsLocallyModified)
                {
                    newStep.Name = oldStep.Name;
                    newStep.OffsetDays = oldStep.OffsetDays;
                    newStep.IsActive = oldStep.IsActive;
                    newStep.IsLocallyModified = true;
                    definition.IsLocallyModified = true;
                }

                // Relies on the included Template navigation, so an old step without a loaded
                // template carries no content.
                if (oldStep.Template?.IsLocallyModified == true && newStep.TemplateId is { } newTemplateId)
                {
                    await CarryOverLocalTemplateContentAsync(
                        dbContext,
                        oldStep.Template.Id,
                        newTemplateId,
                        cancellationToken);

                    if ((await dbContext.Templates.SingleOrDefaultAsync(
                            template => template.Id == newTemplateId,
                            cancellationToken))?.IsLocallyModified == true)
                    {
                        newStep.IsLocallyModified = true;
                        definition.IsLocallyModified = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hard-deletes definitions and their steps when they are not linked to any synced profile by
    /// Id or SourcePlatformId but share a synced profile's (ModuleType, Name).
    /// </summary>
    private static async Task RemoveSupersededDefinitionsAsync(
        DesktopDbContext dbContext,
        HashSet<Guid> syncedProfileIds,
        IReadOnlyList<ReminderProfileDto> profiles,
        CancellationToken cancellationToken)
    {
        if (syncedProfileIds.Count == 0)
        {
            return;
        }

        // Tuple equality uses default string comparison, so module type and name must match
        // exactly, including case.
        var syncedKeys = profiles
            .Where(profile => Guid.TryParse(profile.Id, out var id) && syncedProfileIds.Contains(id))
            .Select(profile => (profile.ModuleType, profile.Name))
            .ToHashSet();

        if (syncedKeys.Count == 0)
        {
            return;
        }

        // The key filter runs in memory over all unlinked definitions, including soft-deleted
        // ones.
        var superseded = (await dbContext.WorkflowDefinitions
                .Include(definition => definition.Steps)
                .Where(definition => !syncedProfileIds.Contains(definition.Id)
                    && !(definition.SourcePlatformId.HasValue && syncedProfileIds.Contains(definition.SourcePlatformId.Value)))
                .ToListAsync(cancellationToken))
            .Where(definition => syncedKeys.Contains((definition.ModuleType, definition.Name)))
            .ToList();

        if (superseded.Count == 0)
        {
            return;
        }

        foreach (var definition in superseded)
        {
            // Steps are removed explicitly alongside their definition.
            dbContext.WorkflowStepDefinitions.RemoveRange(definition.Steps);
            dbContext.WorkflowDefinitions.Remove(definition);
        }
    }

    /// <summary>
    /// Priority is WhatsApp, then Email, then the first remaining active channel in list order,
    /// with Manual when no channel is active. For example, active [Email, WhatsApp] gives WhatsApp.
    /// </summary>
    private static CommunicationProvider ResolvePrimaryChannel(TemplateDto template)
    {
        var channels = template.Channels
            .Where(channel => channel.IsActive)
            .Select(channel => channel.Channel)
            .ToList();

        if (channels.Contains(CommunicationProvider.WhatsApp))
        {
            return CommunicationProvider.WhatsApp;
        }

        if (channels.Contains(CommunicationProvider.Email))
        {
            return CommunicationProvider.Email;
        }

        return channels.Count > 0 ? channels[0] : CommunicationProvider.Manual;
    }

    private static WhatsAppApprovalStatus ResolveApprovalStatus(
        CommunicationProvider channel,
        WhatsAppApprovalStatus status)
    {
        // A WhatsApp template must go through approval, so NotApplicable is raised to
        // Draft.
        if (channel == CommunicationProvider.WhatsApp && status == WhatsAppApprovalStatus.NotApplicable)
        {
            return WhatsAppApprovalStatus.Draft;
        }

        // Non-WhatsApp channels keep their status unchanged, including NotApplicable.
        return status;
    }

    /// <summary>
    /// Merges WhatsApp status from the platform with optimistic desktop state.
    /// Cross-machine approval only moves forward — never revert a rejected local status when a legacy platform row still says pending.
    /// </summary>
    private static WhatsAppApprovalStatus MergeApprovalStatus(
        CommunicationProvider channel,
        WhatsAppApprovalStatus platformStatus,
        WhatsAppApprovalStatus? localStatus)
    {
        var resolvedPlatform = ResolveApprovalStatus(channel, platformStatus);

        // Without a local status, as for new rows lacking an approval source, the resolved
        // platform status is used.
        if (localStatus is null)
        {
            return resolvedPlatform;
        }

        var resolvedLocal = ResolveApprovalStatus(channel, localStatus.Value);
        var platformProgress = ApprovalProgress(resolvedPlatform);
        var localProgress = ApprovalProgress(resolvedLocal);

        // Ties go to the platform. For example, local Approved and platform Rejected both rank 3,
        // so Rejected is kept; unrecognized statuses rank 0 and lose to any known one.
        return localProgress > platformProgress ? resolvedLocal : resolvedPlatform;
    }

    /// <summary>
    /// The three final states share rank 3, so switching among them always follows the platform.
    /// </summary>
    private static int ApprovalProgress(WhatsAppApprovalStatus status)
    {
        return status switch
        {
            WhatsAppApprovalStatus.Approved or WhatsAppApprovalStatus.Rejected or WhatsAppApprovalStatus.Paused => 3,
            WhatsAppApprovalStatus.Pending => 2,
            WhatsAppApprovalStatus.Draft => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Returns the later of the two times, so the local value survives only when it is strictly
    /// later. For example, platform 10:00 and local 10:05 keeps the local value.
    /// </summary>
    private static DateTimeOffset? MergeLastSubmittedUtc(DateTime? platformUtc, DateTimeOffset? localUtc)
    {
        if (platformUtc is null)
        {
            return localUtc;
        }

        // SpecifyKind relabels the platform value as UTC without shifting its clock value.
        var platform = new DateTimeOffset(DateTime.SpecifyKind(platformUtc.Value, DateTimeKind.Utc));

        if (localUtc is { } local && local > platform)
        {
            return local;
        }

        return platform;
    }
}
