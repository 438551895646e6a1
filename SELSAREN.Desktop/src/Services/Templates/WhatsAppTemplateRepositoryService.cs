/*
 * Keeps WhatsApp message templates in a local SQLite catalog through short-lived EF Core contexts,
 * and pushes them both to the WhatsApp Business Graph API for approval and to the platform
 * template catalog through the platform API client. Local edits go through SaveAsync, which moves
 * a template back to Draft when its body, code or language changes. SubmitForApprovalAsync looks
 * up a remote template with the same name and language, then links to it, edits it, deletes and
 * recreates it, or creates a new one, asking the user through the submit prompt before reusing or
 * replacing a remote template. The refresh methods read the remote approval status back into local
 * rows. Most paths that change a row save locally, upload to the platform catalog, then save again
 * so the sync fields written by the upload are stored too.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Api;
using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.Providers;
using SELSAREN.Desktop.Services.Communication.WhatsApp;
using SELSAREN.Shared.Contracts.DTOs;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Contracts.Requests.Template;
using SELSAREN.Shared.Contracts.WhatsApp;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SELSAREN.Desktop.Services.Templates;

/// <summary>
/// SQLite-backed catalog for WhatsApp message templates managed from the desktop app.
/// </summary>
public sealed partial class WhatsAppTemplateRepositoryService : IWhatsAppTemplateRepositoryService
{
    /// <summary>
    /// Each public method creates and disposes its own context, so tracked entities never outlive a
    /// single call.
    /// </summary>
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Used only by UploadTemplateAsync for the catalog upsert.
    /// </summary>
    private readonly PlatformApiClient _apiClient;
    private readonly IWhatsAppApiCredentialStore _credentialStore;
    /// <summary>
    /// Values read from this store take precedence over the WABA and phone number IDs configured in
    /// options.
    /// </summary>
    private readonly IAppSettingsStore _settingsStore;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Supplies the Graph base URL and API version, plus fallback WABA and phone number IDs.
    /// </summary>
    private readonly IOptions<WhatsAppApiOptions> _options;
    /// <summary>
    /// A declined prompt produces a successful result with a Cancelled outcome, not a failure.
    /// </summary>
    private readonly ITemplateSubmitPrompt _submitPrompt;
    private readonly ILogger<WhatsAppTemplateRepositoryService> _logger;

    /// <summary>
    /// Only stores its dependencies; nothing is called until one of the methods runs.
    /// </summary>
    public WhatsAppTemplateRepositoryService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        ISessionService sessionService,
        PlatformApiClient apiClient,
        IWhatsAppApiCredentialStore credentialStore,
        IAppSettingsStore settingsStore,
        IHttpClientFactory httpClientFactory,
        IOptions<WhatsAppApiOptions> options,
        ITemplateSubmitPrompt submitPrompt,
        ILogger<WhatsAppTemplateRepositoryService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _sessionService = sessionService;
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _settingsStore = settingsStore;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _submitPrompt = submitPrompt;
        _logger = logger;
    }

    /// <summary>
    /// Returns non-deleted templates, optionally filtered, ordered by Code and then Name. A null
    /// filter is skipped, and a null or whitespace-only search adds no text condition.
    /// </summary>
    public async Task<IReadOnlyList<Template>> ListAsync(
        string? search = null,
        WhatsAppApprovalStatus? approvalStatus = null,
        CommunicationProvider? channel = null,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Rows are read without tracking because they are handed back to the caller and the
        // context is disposed on return.
        IQueryable<Template> query = dbContext.Templates
            .AsNoTracking()
            .Where(template => !template.IsDeleted);

        if (approvalStatus is not null)
        {
            query = query.Where(template => template.WhatsAppApprovalStatus == approvalStatus);
        }

        if (channel is not null)
        {
            query = query.Where(template => template.Channel == channel);
        }

        // Trimming first means a search of "  " becomes empty and applies no filter.
        var normalizedSearch = search?.Trim() ?? string.Empty;
        if (normalizedSearch.Length > 0)
        {
            // A row matches when any of the three fields contains the trimmed text;
            // MetaTemplateName is tested only when it is set.
            query = query.Where(template =>
                template.Name.Contains(normalizedSearch) ||
                template.Code.Contains(normalizedSearch) ||
                (template.MetaTemplateName != null && template.MetaTemplateName.Contains(normalizedSearch)));
        }

        return await query
            .OrderBy(template => template.Code)
            .ThenBy(template => template.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null both for an unknown id and for a soft-deleted row.
    /// </summary>
    public async Task<Template?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await dbContext.Templates
            .AsNoTracking()
            .FirstOrDefaultAsync(template => template.Id == id && !template.IsDeleted, cancellationToken);
    }

    /// <summary>
    /// Validates the request, then updates the matching row or inserts a new Draft row, and syncs
    /// the result to the platform catalog.
    /// </summary>
    public async Task<Result<Template>> SaveAsync(UpsertDesktopTemplateRequest request, CancellationToken cancellationToken = default)
    {
        // Whitespace-only values count as missing; this check runs before any database access.
        if (string.IsNullOrWhiteSpace(request.Code)
            || string.IsNullOrWhiteSpace(request.Name)
            || string.IsNullOrWhiteSpace(request.Content))
        {
            return Result.Failure<Template>(new Error("validation_error", "Code, name, and content are required.", ErrorType.Validation));
        }

        // A blank session module type becomes null, so an existing row keeps its ModuleType rather
        // than being overwritten with an empty value.
        var moduleType = string.IsNullOrWhiteSpace(_sessionService.Current.ModuleType)
            ? null
            : _sessionService.Current.ModuleType;

        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        Template entity;
        // An Id in the request means update. If that row is missing or soft-deleted, NotFound is
        // returned and nothing is inserted.
        if (request.Id is { } existingId)
        {
            var existing = await dbContext.Templates
                .FirstOrDefaultAsync(template => template.Id == existingId && !template.IsDeleted, cancellationToken);

            if (existing is null)
            {
                return Result.Failure<Template>(new Error("template_not_found", "Template was not found.", ErrorType.NotFound));
            }

            // Content is stored as given and is compared untrimmed, while Code is compared after
            // trimming, so stored "A1" against request " A1 " counts as unchanged.
            var contentChanged = !string.Equals(existing.Content, request.Content, StringComparison.Ordinal);
            var codeChanged = !string.Equals(existing.Code, request.Code.Trim(), StringComparison.Ordinal);

            existing.Code = request.Code.Trim();
            existing.Name = request.Name.Trim();
            // A blank language defaults to "en".
            var newLanguage = string.IsNullOrWhiteSpace(request.Language) ? "en" : request.Language.Trim();
            var languageChanged = !string.Equals(existing.Language, newLanguage, StringComparison.Ordinal);
            // MetaLanguage is replaced only when the local language changes. A remote language
            // taken over at link time, such as "en_US" for local "en", therefore survives edits
            // that keep the language.
            if (languageChanged)
            {
                existing.MetaLanguage = newLanguage;
            }

            existing.Language = newLanguage;
            existing.Content = request.Content;
            // Normalized on every save, so anything other than the three known categories becomes
            // UTILITY.
            existing.MetaCategory = NormalizeCategory(request.MetaCategory);
            existing.Channel = request.Channel;
            if (!string.IsNullOrWhiteSpace(moduleType))
            {
                existing.ModuleType = moduleType;
            }

            // Cleared again only by a successful catalog upload.
            existing.IsLocallyModified = true;

            // A paused WhatsApp template goes back to Draft on any save, even one that changes
            // nothing.
            if (existing.Channel == CommunicationProvider.WhatsApp
                && existing.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Paused)
            {
                existing.WhatsAppApprovalStatus = WhatsAppApprovalStatus.Draft;
            }

            // Clearing the remote name makes ResolveMetaTemplateName derive a new one from the new
            // Code on the next submit.
            if (codeChanged)
            {
                existing.MetaTemplateName = null;
            }

            // An approved, rejected or paused remote template no longer describes the edited body
            // or language, so the status goes back to Draft; a pending status is left as is.
            var needsResubmit = contentChanged || codeChanged || languageChanged;
            if (needsResubmit
                && existing.WhatsAppApprovalStatus is WhatsAppApprovalStatus.Approved
                    or WhatsAppApprovalStatus.Rejected
                    or WhatsAppApprovalStatus.Paused)
            {
                existing.WhatsAppApprovalStatus = WhatsAppApprovalStatus.Draft;
                // A rejection reason describes the old body, so it is dropped together with the
                // status.
                existing.MetaRejectionReason = null;
            }

            entity = existing;
        }
        else
        {
            // New rows start as Draft with no remote name; MetaLanguage starts equal to Language.
            entity = new Template
            {
                Id = Guid.NewGuid(),
                ModuleType = moduleType,
                Channel = request.Channel,
                Language = string.IsNullOrWhiteSpace(request.Language) ? "en" : request.Language.Trim(),
                Code = request.Code.Trim(),
                Name = request.Name.Trim(),
                Content = request.Content,
                MetaCategory = NormalizeCategory(request.MetaCategory),
                MetaLanguage = string.IsNullOrWhiteSpace(request.Language) ? "en" : request.Language.Trim(),
                WhatsAppApprovalStatus = WhatsAppApprovalStatus.Draft,
                IsLocallyModified = true,
                IsDeleted = false
            };

            dbContext.Templates.Add(entity);
        }

        // The first save stores the row even if the upload fails. The upload may set
        // SourcePlatformId and LastSyncedUtc and clear IsLocallyModified, and the second save
        // stores those fields. The upload result is ignored here.
        await dbContext.SaveChangesAsync(cancellationToken);
        await UploadTemplateAsync(entity, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success(entity);
    }

    /// <summary>
    /// Also finds rows that are already deleted, so deleting twice succeeds. Only the local flag
    /// changes; the catalog and the remote template are not touched.
    /// </summary>
    public async Task<Result> SoftDeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await dbContext.Templates.FirstOrDefaultAsync(template => template.Id == id, cancellationToken);
        if (entity is null)
        {
            return Result.Failure(new Error("template_not_found", "Template was not found.", ErrorType.NotFound));
        }

        entity.IsDeleted = true;
        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Resolves credentials, then either refreshes an already approved template, handles a
    /// same-named remote template, or creates a new one, retrying the lookup once when creation
    /// reports a name conflict.
    /// </summary>
    public async Task<Result<TemplateSubmitResult>> SubmitForApprovalAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await dbContext.Templates
            .FirstOrDefaultAsync(template => template.Id == id && !template.IsDeleted, cancellationToken);

        if (entity is null)
        {
            return Result.Failure<TemplateSubmitResult>(new Error("template_not_found", "Template was not found.", ErrorType.NotFound));
        }

        // Runs before any HTTP call; missing settings return a validation failure.
        var credentials = await ResolveGraphCredentialsAsync(cancellationToken);
        if (credentials.IsFailure)
        {
            return Result.Failure<TemplateSubmitResult>(credentials.Error);
        }

        var (accessToken, wabaId) = credentials.Value;
        // The converted body and parameter names feed both the create payload and the body
        // comparison used for in-review templates.
        var (metaBody, parameterNames) = MetaTemplatePlaceholderMapper.ToMetaBody(entity.Content);
        // Uses the stored remote name when present, otherwise the Code.
        var metaName = ResolveMetaTemplateName(entity);

        // Filling a blank MetaLanguage from Language here is stored by whichever later save runs
        // on this context.
        entity.MetaLanguage = string.IsNullOrWhiteSpace(entity.MetaLanguage) ? entity.Language : entity.MetaLanguage;

        var client = _httpClientFactory.CreateClient(nameof(WhatsAppApiProvider));
        var language = entity.MetaLanguage;

        // A locally approved template is never resubmitted. Only its status is read back, which
        // fails with a validation error when no remote name is stored.
        if (entity.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved)
        {
            var refreshed = await RefreshEntityFromMetaAsync(entity, cancellationToken);
            if (refreshed.IsFailure)
            {
                return Result.Failure<TemplateSubmitResult>(refreshed.Error);
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            await UploadTemplateAsync(entity, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            return Result.Success(new TemplateSubmitResult
            {
                Outcome = TemplateSubmitOutcome.ReusedApproved,
                Message = $"Template is already approved. Status refreshed from WhatsApp for '{metaName}'."
            });
        }

        // Lookup failures are turned into "no match" here, so a failed lookup leads to a create
        // attempt.
        var existingMatch = await TryFindMetaTemplateAsync(client, accessToken, wabaId, metaName, language, cancellationToken);
        if (existingMatch is not null)
        {
            return await HandleExistingMetaTemplateAsync(
                dbContext,
                client,
                accessToken,
                wabaId,
                entity,
                metaName,
                metaBody,
                parameterNames,
                existingMatch,
                cancellationToken);
        }

        var created = await PostCreateTemplateAsync(client, accessToken, wabaId, entity, metaName, metaBody, parameterNames, cancellationToken);
        if (created.Result.IsSuccess)
        {
            return await PersistGraphCreateAsync(
                dbContext,
                entity,
                created.Result.Value,
                TemplateSubmitOutcome.Created,
                "Submitted to WhatsApp for approval.",
                cancellationToken);
        }

        // A conflict means a template with this name exists even though the earlier lookup did not
        // return it. It is looked up once more and, if found, handled as an existing template.
        if (created.IsNameConflict)
        {
            // If this second lookup fails or finds nothing, execution falls through and the
            // original create error is returned.
            var raced = await FindMetaTemplateAsync(client, accessToken, wabaId, metaName, language, cancellationToken);
            if (raced.IsSuccess && raced.Value is not null)
            {
                return await HandleExistingMetaTemplateAsync(
                    dbContext,
                    client,
                    accessToken,
                    wabaId,
                    entity,
                    metaName,
                    metaBody,
                    parameterNames,
                    raced.Value,
                    cancellationToken);
            }
        }

        return Result.Failure<TemplateSubmitResult>(created.Result.Error);
    }

    /// <summary>
    /// Reads the remote status for one template and stores and syncs it. It fails when the template
    /// has never been submitted.
    /// </summary>
    public async Task<Result<Template>> RefreshStatusAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await dbContext.Templates
            .FirstOrDefaultAsync(template => template.Id == id && !template.IsDeleted, cancellationToken);

        if (entity is null)
        {
            return Result.Failure<Template>(new Error("template_not_found", "Template was not found.", ErrorType.NotFound));
        }

        var refreshed = await RefreshEntityFromMetaAsync(entity, cancellationToken);
        if (refreshed.IsFailure)
        {
            return Result.Failure<Template>(refreshed.Error);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        await UploadTemplateAsync(entity, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
        // Detaches the entity so the context stops tracking it before being disposed when the
        // method ends.
        dbContext.Entry(entity).State = EntityState.Detached;
        return Result.Success(entity);
    }

    /// <summary>
    /// Refreshes every non-deleted Pending template, then saves once, uploads each template, and
    /// saves again.
    /// </summary>
    public async Task<Result> RefreshPendingAsync(CancellationToken cancellationToken = default)
    {
        using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var pending = await dbContext.Templates
            .Where(template => !template.IsDeleted
                && template.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Pending)
            .ToListAsync(cancellationToken);

        // The first failure is returned at once. Because the save below is never reached, statuses
        // already refreshed in this loop are not stored. A pending row with no remote name fails
        // the whole batch this way.
        foreach (var template in pending)
        {
            var refreshed = await RefreshEntityFromMetaAsync(template, cancellationToken);
            if (refreshed.IsFailure)
            {
                return refreshed;
            }
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        // Uploads run one at a time, and a catalog failure for one template does not stop the
        // others.
        foreach (var template in pending)
        {
            await UploadTemplateAsync(template, cancellationToken);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Copies remote status, rejection reason and name onto the tracked entity without saving;
    /// callers save.
    /// </summary>
    private async Task<Result> RefreshEntityFromMetaAsync(Template entity, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entity.MetaTemplateName))
        {
            return Result.Failure(new Error(
                "validation_error",
                "Template has not been submitted to WhatsApp yet.",
                ErrorType.Validation));
        }

        var credentials = await ResolveGraphCredentialsAsync(cancellationToken);
        if (credentials.IsFailure)
        {
            return Result.Failure(credentials.Error);
        }

        var (accessToken, wabaId) = credentials.Value;
        var client = _httpClientFactory.CreateClient(nameof(WhatsAppApiProvider));
        // The language falls back to Language when MetaLanguage is blank.
        var found = await FindMetaTemplateAsync(
            client,
            accessToken,
            wabaId,
            entity.MetaTemplateName,
            string.IsNullOrWhiteSpace(entity.MetaLanguage) ? entity.Language : entity.MetaLanguage,
            cancellationToken);

        if (found.IsFailure)
        {
            return Result.Failure(found.Error);
        }

        // A submitted name that the lookup no longer finds is treated as still Pending, not as an
        // error.
        if (found.Value is null)
        {
            entity.WhatsAppApprovalStatus = WhatsAppApprovalStatus.Pending;
            return Result.Success();
        }

        var metadata = found.Value;
        // Unknown or empty remote statuses map to Pending.
        entity.WhatsAppApprovalStatus = MapStatus(metadata.Status);
        // An older rejection reason is kept when the remote row carries none.
        if (!string.IsNullOrWhiteSpace(metadata.RejectedReason))
        {
            entity.MetaRejectionReason = metadata.RejectedReason;
        }

        if (!string.IsNullOrWhiteSpace(metadata.Name))
        {
            // Run through the same mapper as local names, so later comparisons and lookups use one
            // form.
            entity.MetaTemplateName = MetaTemplatePlaceholderMapper.ToMetaTemplateName(metadata.Name);
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns null both for "not found" and for a failed lookup; callers cannot tell these apart.
    /// </summary>
    private async Task<MetaTemplateMatch?> TryFindMetaTemplateAsync(
        HttpClient client,
        string accessToken,
        string wabaId,
        string metaName,
        string language,
        CancellationToken cancellationToken)
    {
        var found = await FindMetaTemplateAsync(client, accessToken, wabaId, metaName, language, cancellationToken);
        return found.IsSuccess ? found.Value : null;
    }

    /// <summary>
    /// Queries the WABA's templates filtered by name, then picks the first returned row whose name
    /// matches case-insensitively and whose language is compatible under LanguageMatches.
    /// </summary>
    private async Task<Result<MetaTemplateMatch?>> FindMetaTemplateAsync(
        HttpClient client,
        string accessToken,
        string wabaId,
        string metaName,
        string language,
        CancellationToken cancellationToken)
    {
        var requestUri = $"{BuildGraphRoot()}/{wabaId}/message_templates"
            + $"?name={Uri.EscapeDataString(metaName)}"
            + "&fields=id,name,status,language,category,rejected_reason,components";

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await client.SendAsync(request, cancellationToken);
        // Returns the raw body together with an error value; the body is parsed only when no
        // failure is reported.
        var (body, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);

        if (error.IsFailure)
        {
            MetaGraphResponse.LogFailure(_logger, "Meta template lookup", error);
            return Result.Failure<MetaTemplateMatch?>(
                new Error("communication_send_failed", $"Meta template lookup failed: {error.UserMessage}", ErrorType.Failure));
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // A body without a "data" array is treated as "no match" rather than as an error.
            if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                return Result.Success<MetaTemplateMatch?>(null);
            }

            foreach (var row in data.EnumerateArray())
            {
                var match = ReadMetaTemplateMatch(row);
                // Rows without a string name are skipped.
                if (match is null)
                {
                    continue;
                }

                if (string.Equals(match.Name, metaName, StringComparison.OrdinalIgnoreCase)
                    && LanguageMatches(language, match.Language))
                {
                    return Result.Success<MetaTemplateMatch?>(match);
                }
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Meta template lookup returned non-JSON.");
            return Result.Failure<MetaTemplateMatch?>(
                new Error("communication_send_failed", "Meta template lookup failed: invalid response.", ErrorType.Failure));
        }

        return Result.Success<MetaTemplateMatch?>(null);
    }

    /// <summary>
    /// Decides what to do with a remote template of the same name, based on its status. Every
    /// branch ends in a link, a recreate, an edit, a cancellation or a failure result.
    /// </summary>
    private async Task<Result<TemplateSubmitResult>> HandleExistingMetaTemplateAsync(
        DesktopDbContext dbContext,
        HttpClient client,
        string accessToken,
        string wabaId,
        Template entity,
        string metaName,
        string metaBody,
        IReadOnlyList<string> parameterNames,
        MetaTemplateMatch match,
        CancellationToken cancellationToken)
    {
        var status = NormalizeMetaStatus(match.Status);

        // Reusing an approved remote template needs user confirmation. The warning is set only
        // when the placeholder counts differ.
        if (status == "APPROVED")
        {
            var warning = BuildReuseWarning(entity, match);
            var confirmed = await _submitPrompt.ConfirmReuseApprovedAsync(
                metaName,
                string.IsNullOrWhiteSpace(match.Language) ? entity.MetaLanguage! : match.Language,
                warning,
                cancellationToken);

            if (!confirmed)
            {
                return CancelledToChangeCode();
            }

            return await LinkLocalToMetaAsync(
                dbContext,
                entity,
                match,
                WhatsAppApprovalStatus.Approved,
                TemplateSubmitOutcome.ReusedApproved,
                $"Linked to existing approved WhatsApp template '{metaName}'.",
                warning,
                cancellationToken);
        }

        // An in-review template with the same body is linked without any prompt. A different body
        // may only be replaced after the user agrees to delete it.
        if (status is "PENDING" or "IN_REVIEW")
        {
            if (BodiesMatch(metaBody, match.BodyText))
            {
                return await LinkLocalToMetaAsync(
                    dbContext,
                    entity,
                    match,
                    WhatsAppApprovalStatus.Pending,
                    TemplateSubmitOutcome.AlreadyInReview,
                    "A template with this code is already in review. Wait for Meta approval, then Refresh status.",
                    null,
                    cancellationToken);
            }

            var confirmedPending = await _submitPrompt.ConfirmDeletePendingAndResubmitAsync(metaName, cancellationToken);
            if (!confirmedPending)
            {
                return Result.Success(new TemplateSubmitResult
                {
                    Outcome = TemplateSubmitOutcome.Cancelled,
                    Message = "Submit cancelled. The in-review WhatsApp template was left unchanged."
                });
            }

            // If the delete fails, the row is marked Pending and saved, without a catalog upload,
            // and the error is returned.
            var deleted = await DeleteMetaTemplateAsync(client, accessToken, wabaId, match, cancellationToken);
            if (deleted.IsFailure)
            {
                entity.WhatsAppApprovalStatus = WhatsAppApprovalStatus.Pending;
                await dbContext.SaveChangesAsync(cancellationToken);
                return Result.Failure<TemplateSubmitResult>(deleted.Error);
            }

            // At this point the remote template is already deleted; a create failure returns its
            // error without saving the row.
            var recreated = await PostCreateTemplateAsync(client, accessToken, wabaId, entity, metaName, metaBody, parameterNames, cancellationToken);
            if (recreated.Result.IsFailure)
            {
                return Result.Failure<TemplateSubmitResult>(recreated.Result.Error);
            }

            return await PersistGraphCreateAsync(
                dbContext,
                entity,
                recreated.Result.Value,
                TemplateSubmitOutcome.RecreatedFromPending,
                "Deleted the in-review WhatsApp template and submitted the new body.",
                cancellationToken);
        }

        // Rejected templates are edited in place or replaced. Any earlier rejection reason is
        // appended to the message, for example " Previous rejection: INVALID_FORMAT.".
        if (status == "REJECTED")
        {
            var updated = await TryUpdateRejectedTemplateAsync(client, accessToken, wabaId, entity, metaName, metaBody, parameterNames, match, cancellationToken);
            if (updated.IsFailure)
            {
                return Result.Failure<TemplateSubmitResult>(updated.Error);
            }

            var reason = string.IsNullOrWhiteSpace(match.RejectedReason)
                ? string.Empty
                : $" Previous rejection: {match.RejectedReason}.";

            return await PersistGraphCreateAsync(
                dbContext,
                entity,
                updated.Value,
                TemplateSubmitOutcome.UpdatedRejected,
                $"Updated the rejected WhatsApp template and resubmitted.{reason}".Trim(),
                cancellationToken);
        }

        // Paused and disabled remote templates are reused only after confirmation and are stored
        // locally as Paused.
        if (status is "PAUSED" or "DISABLED")
        {
            var confirmed = await _submitPrompt.ConfirmReusePausedAsync(metaName, status, cancellationToken);
            if (!confirmed)
            {
                return CancelledToChangeCode();
            }

            return await LinkLocalToMetaAsync(
                dbContext,
                entity,
                match,
                WhatsAppApprovalStatus.Paused,
                TemplateSubmitOutcome.ReusedPaused,
                $"Linked to existing paused WhatsApp template '{metaName}'. Paused templates cannot be sent.",
                null,
                cancellationToken);
        }

        // Any other remote status, including an empty one, is linked as Pending without a prompt.
        // The raw status appears in the message, so an empty status shows as "()".
        return await LinkLocalToMetaAsync(
            dbContext,
            entity,
            match,
            WhatsAppApprovalStatus.Pending,
            TemplateSubmitOutcome.AlreadyInReview,
            $"A WhatsApp template named '{metaName}' already exists ({status}). Linked locally.",
            null,
            cancellationToken);
    }

    /// <summary>
    /// With a remote id, posts an edit to that template and returns the edit response body. If
    /// there is no id or the edit fails, it deletes the template and creates it again.
    /// </summary>
    private async Task<Result<string>> TryUpdateRejectedTemplateAsync(
        HttpClient client,
        string accessToken,
        string wabaId,
        Template entity,
        string metaName,
        string metaBody,
        IReadOnlyList<string> parameterNames,
        MetaTemplateMatch match,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(match.Id))
        {
            var editPayload = BuildEditTemplatePayload(entity, metaBody, parameterNames);
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BuildGraphRoot()}/{match.Id}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = JsonContent.Create(editPayload);

            using var response = await client.SendAsync(request, cancellationToken);
            var editResult = await MetaGraphResponse.ReadAsync(response, cancellationToken);
            var editBody = editResult.Item1;
            var editError = editResult.Item2;
            if (!editError.IsFailure)
            {
                // This body goes to PersistGraphCreateAsync. When it lacks "name" or "status", the
                // resolved local name and Pending are used instead.
                return Result.Success(editBody);
            }

            MetaGraphResponse.LogFailure(_logger, "Meta template edit", editError);
        }

        var deleted = await DeleteMetaTemplateAsync(client, accessToken, wabaId, match, cancellationToken);
        if (deleted.IsFailure)
        {
            return Result.Failure<string>(deleted.Error);
        }

        var created = await PostCreateTemplateAsync(client, accessToken, wabaId, entity, metaName, metaBody, parameterNames, cancellationToken);
        return created.Result;
    }

    /// <summary>
    /// Upserts the template into the platform catalog and, on success, records the remote id and
    /// sync time on the entity without saving it.
    /// </summary>
    private async Task<Result> UploadTemplateAsync(Template template, CancellationToken cancellationToken)
    {
        // SourcePlatformId is null on a first upload, so the request carries no Id and the
        // returned id is stored below.
        var request = new UpsertTemplateRequest
        {
            Id = template.SourcePlatformId?.ToString(),
            Code = template.Code,
            Language = template.Language,
            Title = template.Name,
            Content = template.Content,
            MetaTemplateName = template.MetaTemplateName,
            MetaCategory = template.MetaCategory,
            WhatsAppApprovalStatus = template.WhatsAppApprovalStatus,
            MetaRejectionReason = template.MetaRejectionReason,
            LastSubmittedUtc = template.LastSubmittedUtc?.UtcDateTime,
            MetaLanguage = template.MetaLanguage,
            MetaParameterNames = template.MetaParameterNames,
            Channels = [template.Channel]
        };

        var catalogResult = await _apiClient.PutAsync<UpsertTemplateRequest, TemplateDto>(
            "/api/v1/templates",
            request,
            cancellationToken);

        // A catalog failure is logged and reported as success. IsLocallyModified then stays true
        // and LastSyncedUtc is left unchanged, so the caller's result never reflects a sync
        // failure.
        if (catalogResult.IsFailure)
        {
            _logger.LogWarning(
                "Platform template catalog sync failed for {TemplateCode}: {ErrorCode} {ErrorMessage}",
                template.Code,
                catalogResult.Error.Code,
                catalogResult.Error.Message);
            return Result.Success();
        }

        // Only an id that parses as a Guid replaces SourcePlatformId.
        if (catalogResult.Value is not null && Guid.TryParse(catalogResult.Value.Id, out var remoteId))
        {
            template.SourcePlatformId = remoteId;
        }

        template.LastSyncedUtc = DateTimeOffset.UtcNow;
        template.IsLocallyModified = false;
        return Result.Success();
    }

    /// <summary>
    /// Requires an access token, a WABA ID and a phone number ID, but returns only the first two,
    /// trimmed. For example, with no token and no WABA ID the message reads "Missing access token,
    /// WABA ID.".
    /// </summary>
    private async Task<Result<(string AccessToken, string WabaId)>> ResolveGraphCredentialsAsync(
        CancellationToken cancellationToken)
    {
        var accessToken = _credentialStore.GetAccessToken();
        var wabaId = await _settingsStore.GetAsync("WhatsAppApi.WabaId", cancellationToken) ?? _options.Value.WabaId;
        var phoneNumberId = await _settingsStore.GetAsync("WhatsAppApi.PhoneNumberId", cancellationToken) ?? _options.Value.PhoneNumberId;

        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            missing.Add("access token");
        }

        if (string.IsNullOrWhiteSpace(wabaId))
        {
            missing.Add("WABA ID");
        }

        if (string.IsNullOrWhiteSpace(phoneNumberId))
        {
            missing.Add("phone number ID");
        }

        if (missing.Count > 0)
        {
            return Result.Failure<(string, string)>(new Error(
                "provider_unavailable",
                $"WhatsApp Business API is not connected. Missing {string.Join(", ", missing)}. Set them in Settings.",
                ErrorType.Validation));
        }

        // The null-forgiving operators are sound because both values passed the whitespace checks
        // above.
        return Result.Success((accessToken!.Trim(), wabaId!.Trim()));
    }

    /// <summary>
    /// Posts a new template to the WABA. The result carries the raw response body on success, or a
    /// failure plus a flag telling whether the error was a name conflict.
    /// </summary>
    private async Task<GraphCreateResult> PostCreateTemplateAsync(
        HttpClient client,
        string accessToken,
        string wabaId,
        Template entity,
        string metaName,
        string metaBody,
        IReadOnlyList<string> parameterNames,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BuildGraphRoot()}/{wabaId}/message_templates");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(BuildMessageTemplatePayload(entity, metaName, metaBody, parameterNames));

        using var response = await client.SendAsync(request, cancellationToken);
        var (body, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);
        if (error.IsFailure)
        {
            MetaGraphResponse.LogFailure(_logger, "Meta template submit", error);
            return new GraphCreateResult(
                Result.Failure<string>(new Error("communication_send_failed", $"Meta template submit failed: {error.UserMessage}", ErrorType.Failure)),
                error.IsTemplateNameConflict);
        }

        return new GraphCreateResult(Result.Success(body), false);
    }

    /// <summary>
    /// Deletes by name, adding hsm_id when the match carries an id. On failure it logs and returns
    /// the error message.
    /// </summary>
    private async Task<Result> DeleteMetaTemplateAsync(
        HttpClient client,
        string accessToken,
        string wabaId,
        MetaTemplateMatch match,
        CancellationToken cancellationToken)
    {
        var requestUri = $"{BuildGraphRoot()}/{wabaId}/message_templates?name={Uri.EscapeDataString(match.Name)}";
        if (!string.IsNullOrWhiteSpace(match.Id))
        {
            requestUri += $"&hsm_id={Uri.EscapeDataString(match.Id)}";
        }

        using var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await client.SendAsync(request, cancellationToken);
        var (_, error) = await MetaGraphResponse.ReadAsync(response, cancellationToken);
        if (error.IsFailure)
        {
            MetaGraphResponse.LogFailure(_logger, "Meta template delete", error);
            return Result.Failure(new Error(
                "communication_send_failed",
                $"Meta could not delete the in-review template: {error.UserMessage}",
                ErrorType.Failure));
        }

        return Result.Success();
    }

    /// <summary>
    /// Stores a successful create or edit response on the entity: the remote name, the parameter
    /// names, the submit time, the mapped status and a cleared rejection reason. Then it saves,
    /// uploads and saves again.
    /// </summary>
    private async Task<Result<TemplateSubmitResult>> PersistGraphCreateAsync(
        DesktopDbContext dbContext,
        Template entity,
        string responseBody,
        TemplateSubmitOutcome outcome,
        string message,
        CancellationToken cancellationToken)
    {
        var graphName = ReadGraphTemplateName(responseBody);
        // Falls back to the name derived from MetaTemplateName or Code when the response has no
        // usable name.
        entity.MetaTemplateName = !string.IsNullOrWhiteSpace(graphName)
            ? MetaTemplatePlaceholderMapper.ToMetaTemplateName(graphName)
            : ResolveMetaTemplateName(entity);
        // Parameter names are recomputed from the stored Content rather than passed in, so they
        // always match the saved body.
        var (_, parameterNames) = MetaTemplatePlaceholderMapper.ToMetaBody(entity.Content);
        entity.MetaParameterNames = MetaTemplatePlaceholderMapper.SerializeParameterNames(parameterNames);
        entity.LastSubmittedUtc = DateTimeOffset.UtcNow;
        entity.WhatsAppApprovalStatus = MapSubmitStatus(responseBody);
        entity.MetaRejectionReason = null;

        await dbContext.SaveChangesAsync(cancellationToken);
        await UploadTemplateAsync(entity, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        return Result.Success(new TemplateSubmitResult
        {
            Outcome = outcome,
            Message = message
        });
    }

    /// <summary>
    /// Points the local row at an existing remote template and adopts the remote name, language and
    /// category. Then it saves, uploads and saves again, and builds the user message and warning.
    /// </summary>
    private async Task<Result<TemplateSubmitResult>> LinkLocalToMetaAsync(
        DesktopDbContext dbContext,
        Template entity,
        MetaTemplateMatch match,
        WhatsAppApprovalStatus status,
        TemplateSubmitOutcome outcome,
        string message,
        string? warning,
        CancellationToken cancellationToken)
    {
        entity.MetaTemplateName = MetaTemplatePlaceholderMapper.ToMetaTemplateName(match.Name);
        entity.WhatsAppApprovalStatus = status;
        // Across the calls in this class the status is Approved, Pending or Paused, so the reason
        // ends up null on every one of them.
        entity.MetaRejectionReason = status == WhatsAppApprovalStatus.Rejected ? match.RejectedReason : null;
        if (status == WhatsAppApprovalStatus.Approved)
        {
            entity.MetaRejectionReason = null;
        }

        if (!string.IsNullOrWhiteSpace(match.Language))
        {
            entity.MetaLanguage = match.Language;
        }

        // The remote category always replaces the local one. A note is added only when they
        // differ; for example, local "marketing" against remote "UTILITY" stores UTILITY and
        // appends " WhatsApp category is UTILITY.".
        var categoryNote = string.Empty;
        if (!string.IsNullOrWhiteSpace(match.Category))
        {
            var remoteCategory = NormalizeCategory(match.Category);
            if (!string.Equals(NormalizeCategory(entity.MetaCategory), remoteCategory, StringComparison.Ordinal))
            {
                entity.MetaCategory = remoteCategory;
                categoryNote = $" WhatsApp category is {remoteCategory}.";
            }
            else
            {
                entity.MetaCategory = remoteCategory;
            }
        }

        var (_, parameterNames) = MetaTemplatePlaceholderMapper.ToMetaBody(entity.Content);
        entity.MetaParameterNames = MetaTemplatePlaceholderMapper.SerializeParameterNames(parameterNames);
        // An existing submit time is kept; one is set only when none was recorded.
        entity.LastSubmittedUtc ??= DateTimeOffset.UtcNow;

        await dbContext.SaveChangesAsync(cancellationToken);
        await UploadTemplateAsync(entity, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        // Joins the reuse warning and the category note with a space, skipping blank parts; if
        // both are blank the result is null.
        var combinedWarning = string.Join(" ", new[] { warning, string.IsNullOrWhiteSpace(categoryNote) ? null : categoryNote.Trim() }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

        var fullMessage = string.IsNullOrWhiteSpace(categoryNote)
            ? message
            : $"{message}{categoryNote}";

        return Result.Success(new TemplateSubmitResult
        {
            Outcome = outcome,
            Message = fullMessage,
            Warning = string.IsNullOrWhiteSpace(combinedWarning) ? null : combinedWarning
        });
    }

    /// <summary>
    /// Cancellation is reported as success, with ShouldFocusCode set so the caller can send the
    /// user back to the Code field.
    /// </summary>
    private static Result<TemplateSubmitResult> CancelledToChangeCode()
    {
        return Result.Success(new TemplateSubmitResult
        {
            Outcome = TemplateSubmitOutcome.Cancelled,
            Message = "Change the Code and submit again.",
            ShouldFocusCode = true
        });
    }

    /// <summary>
    /// Builds the create payload with name, language (MetaLanguage, else Language), normalized
    /// category and a single BODY component.
    /// </summary>
    private static object BuildMessageTemplatePayload(
        Template entity,
        string metaName,
        string metaBody,
        IReadOnlyList<string> parameterNames)
    {
        return new
        {
            name = metaName,
            language = string.IsNullOrWhiteSpace(entity.MetaLanguage) ? entity.Language : entity.MetaLanguage,
            category = NormalizeCategory(entity.MetaCategory),
            components = new object[] { BuildBodyComponent(metaBody, parameterNames) }
        };
    }

    /// <summary>
    /// Strips the trailing slash from the base URL and slashes around the version, so exactly one
    /// slash joins them.
    /// </summary>
    private string BuildGraphRoot()
    {
        var options = _options.Value;
        return options.GraphBaseUrl.TrimEnd('/') + "/" + options.ApiVersion.Trim('/');
    }

    /// <summary>
    /// Null becomes UTILITY, " marketing " becomes MARKETING, and any value outside the three known
    /// categories becomes UTILITY.
    /// </summary>
    private static string NormalizeCategory(string? category)
    {
        var normalized = (category ?? "UTILITY").Trim().ToUpperInvariant();
        return normalized is "UTILITY"
            or "MARKETING"
            or "AUTHENTICATION"
            ? normalized
            : "UTILITY";
    }

    /// <summary>
    /// Prefers the stored remote name and falls back to Code; both pass through the same mapper.
    /// </summary>
    private static string ResolveMetaTemplateName(Template entity)
    {
        var source = string.IsNullOrWhiteSpace(entity.MetaTemplateName)
            ? entity.Code
            : entity.MetaTemplateName;

        return MetaTemplatePlaceholderMapper.ToMetaTemplateName(source);
    }

    /// <summary>
    /// Returns null when the body is not JSON or has no "name" property.
    /// </summary>
    private static string? ReadGraphTemplateName(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.TryGetProperty("name", out var name)
                ? name.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A body that is not JSON or has no "status" property maps to Pending.
    /// </summary>
    private static WhatsAppApprovalStatus MapSubmitStatus(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("status", out var status))
            {
                return MapStatus(status.GetString());
            }
        }
        catch (JsonException)
        {
        }

        return WhatsAppApprovalStatus.Pending;
    }

    /// <summary>
    /// Comparison is on the trimmed, upper-cased value. DISABLED counts as Paused, and unknown or
    /// missing values count as Pending.
    /// </summary>
    private static WhatsAppApprovalStatus MapStatus(string? status)
        => NormalizeMetaStatus(status) switch
        {
            "APPROVED" => WhatsAppApprovalStatus.Approved,
            "REJECTED" => WhatsAppApprovalStatus.Rejected,
            "PAUSED" or "DISABLED" => WhatsAppApprovalStatus.Paused,
            "PENDING" or "IN_REVIEW" => WhatsAppApprovalStatus.Pending,
            _ => WhatsAppApprovalStatus.Pending
        };

    /// <summary>
    /// The edit payload carries no name or language because the request is addressed to the
    /// template id.
    /// </summary>
    private static object BuildEditTemplatePayload(
        Template entity,
        string metaBody,
        IReadOnlyList<string> parameterNames)
    {
        return new
        {
            category = NormalizeCategory(entity.MetaCategory),
            components = new object[] { BuildBodyComponent(metaBody, parameterNames) }
        };
    }

    /// <summary>
    /// Without parameters only type and text are sent. With names ["name", "date"], the example
    /// becomes one row: [["sample_name", "sample_date"]].
    /// </summary>
    private static object BuildBodyComponent(string metaBody, IReadOnlyList<string> parameterNames)
    {
        if (parameterNames.Count == 0)
        {
            return new
            {
                type = "BODY",
                text = metaBody
            };
        }

        return new
        {
            type = "BODY",
            text = metaBody,
            example = new
            {
                body_text = new[]
                {
                    parameterNames.Select(name => $"sample_{name}").ToArray()
                }
            }
        };
    }

    /// <summary>
    /// Compares the number of local parameter names with the number of distinct positional
    /// placeholders in the remote body. For example, 2 local names against "{{1}} {{2}} {{1}}"
    /// gives 2 and 2, so no warning; a missing remote body counts as 0.
    /// </summary>
    private static string? BuildReuseWarning(Template entity, MetaTemplateMatch match)
    {
        var localCount = MetaTemplatePlaceholderMapper.ToMetaBody(entity.Content).Names.Count;
        var remoteCount = CountPositionalPlaceholders(match.BodyText);
        if (localCount == remoteCount)
        {
            return null;
        }

        return "The local body placeholders may not match this WhatsApp template. Sends may fail until the body matches.";
    }

    /// <summary>
    /// A blank remote body never matches. Otherwise both sides are compared ordinally after
    /// converting CRLF to LF and trimming.
    /// </summary>
    private static bool BodiesMatch(string localMetaBody, string? remoteBody)
    {
        if (string.IsNullOrWhiteSpace(remoteBody))
        {
            return false;
        }

        return string.Equals(
            NormalizeBody(localMetaBody),
            NormalizeBody(remoteBody),
            StringComparison.Ordinal);
    }

    private static string NormalizeBody(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    /// <summary>
    /// A blank remote language matches anything. Hyphens become underscores, so "en-US" matches
    /// "en_US". "en" matches "en_US" because one side has no region, while "en_GB" does not match
    /// "en_US", and "en" does not match "es".
    /// </summary>
    private static bool LanguageMatches(string requested, string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote))
        {
            return true;
        }

        var requestedNorm = NormalizeLanguageCode(requested);
        var remoteNorm = NormalizeLanguageCode(remote);
        if (string.Equals(requestedNorm, remoteNorm, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var requestedPrimary = PrimaryLanguage(requestedNorm);
        var remotePrimary = PrimaryLanguage(remoteNorm);
        if (!string.Equals(requestedPrimary, remotePrimary, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !HasRegion(requestedNorm) || !HasRegion(remoteNorm);
    }

    private static string NormalizeLanguageCode(string value)
        => value.Trim().Replace("-", "_", StringComparison.Ordinal);

    /// <summary>
    /// "pt_BR" gives "pt"; a code without an underscore is returned whole.
    /// </summary>
    private static string PrimaryLanguage(string normalized)
    {
        var underscore = normalized.IndexOf('_');
        return underscore >= 0 ? normalized[..underscore] : normalized;
    }

    private static bool HasRegion(string normalized)
        => normalized.Contains('_', StringComparison.Ordinal);

    /// <summary>
    /// Null becomes an empty string, so callers can compare without null checks.
    /// </summary>
    private static string NormalizeMetaStatus(string? status)
        => status?.Trim().ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Builds a match from one lookup row, or returns null when the row has no string name. The
    /// name is passed through the same mapper as the name being searched for.
    /// </summary>
    private static MetaTemplateMatch? ReadMetaTemplateMatch(JsonElement row)
    {
        var name = ReadString(row, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var bodyText = ReadBodyText(row);
        return new MetaTemplateMatch(
            Id: ReadId(row),
            Name: MetaTemplatePlaceholderMapper.ToMetaTemplateName(name),
            Language: ReadLanguage(row),
            Status: ReadString(row, "status") ?? string.Empty,
            Category: ReadString(row, "category"),
            RejectedReason: ReadString(row, "rejected_reason"),
            BodyText: bodyText);
    }

    /// <summary>
    /// A numeric id is returned as its raw JSON text; a missing id gives an empty string, never
    /// null.
    /// </summary>
    private static string ReadId(JsonElement row)
    {
        if (!TryGetProperty(row, "id", out var element))
        {
            return string.Empty;
        }

        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.ToString();
    }

    /// <summary>
    /// Accepts either a plain string or an object with a string "code"; any other shape gives an
    /// empty string.
    /// </summary>
    private static string ReadLanguage(JsonElement row)
    {
        if (!TryGetProperty(row, "language", out var language))
        {
            return string.Empty;
        }

        if (language.ValueKind == JsonValueKind.String)
        {
            return language.GetString() ?? string.Empty;
        }

        if (language.ValueKind == JsonValueKind.Object
            && TryGetProperty(language, "code", out var code)
            && code.ValueKind == JsonValueKind.String)
        {
            return code.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the text of the first component whose type is BODY, ignoring case, or null when
    /// there is none.
    /// </summary>
    private static string? ReadBodyText(JsonElement row)
    {
        if (!TryGetProperty(row, "components", out var components)
            || components.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var component in components.EnumerateArray())
        {
            if (string.Equals(ReadString(component, "type"), "BODY", StringComparison.OrdinalIgnoreCase))
            {
                return ReadString(component, "text");
            }
        }

        return null;
    }

    private static string? ReadString(JsonElement element, string name)
    {
        return TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Tries an exact name first, then falls back to a case-insensitive scan of the properties.
    /// Elements that are not objects never match.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value))
        {
            return true;
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Counts distinct indices, so repeated placeholders count once. Digit runs too long for an int
    /// fail to parse and are skipped.
    /// </summary>
    private static int CountPositionalPlaceholders(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return 0;
        }

        var set = new HashSet<int>();
        foreach (Match match in PositionalPlaceholderRegex().Matches(body))
        {
            if (int.TryParse(match.Groups[1].Value, out var index))
            {
                set.Add(index);
            }
        }

        return set.Count;
    }

    [GeneratedRegex(@"\{\{(\d+)\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex PositionalPlaceholderRegex();

    /// <summary>
    /// IsNameConflict is true only for failures that the Graph response reported as a name
    /// conflict.
    /// </summary>
    private readonly record struct GraphCreateResult(Result<string> Result, bool IsNameConflict);

    /// <summary>
    /// Name is already in mapped form; Id and Language are empty strings, not null, when the row
    /// lacks them.
    /// </summary>
    private sealed record MetaTemplateMatch(
        string? Id,
        string Name,
        string Language,
        string Status,
        string? Category,
        string? RejectedReason,
        string? BodyText);
}
