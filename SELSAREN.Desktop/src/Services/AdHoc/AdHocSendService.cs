/*
 * Reads a spreadsheet, works out the message text, and renders every row into a preview before
 * anything is stored. The text comes from typed messages, a saved one-time-send template, or an
 * approved WhatsApp API catalog template. QueueSendAsync turns the valid rows of that preview into
 * an AdHocBatch, with one AdHocBatchRow and one or two CommunicationQueueItem jobs per row, saved
 * in a single SaveChangesAsync. The other methods read batches and rows back for paged history
 * screens, seed a copy, reopen failed rows and recount batch totals. ApplyAggregates derives batch
 * counts and status from row statuses and runs after rows are created or reopened. Each database
 * method opens its own context from the factory, so no context is shared between calls.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Import;
using SELSAREN.Desktop.Services.Import.Readers;
using SELSAREN.Desktop.Services.OneTimeSend;
using SELSAREN.Shared.Abstractions.Communication;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.AdHoc;

/// <summary>
/// Turns a spreadsheet into a one-time-send batch: every row is checked and rendered up front, so
/// the preview shows exactly what will go out, and the batch keeps its own copy of the text so a
/// later template edit never changes a queued send. The queue processor does the sending.
/// </summary>
public sealed class AdHocSendService(
    IDbContextFactory<DesktopDbContext> dbContextFactory,
    IEnumerable<ISpreadsheetReader> readers,
    ITemplateRenderer templateRenderer,
    IWhatsAppApiAdHocCatalog apiCatalog,
    IOneTimeSendTemplateService templateService,
    IOneTimeSendWatchSettingsService watchSettings) : IAdHocSendService
{
    /// <summary>
    /// Captures the name between double braces, and the spaces around it are left outside the
    /// group; for example '{{ Amount Due }}' gives 'Amount Due'. A name cannot contain '}'.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{\s*([^}]+?)\s*\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Used only in PreviewAsync, to find the column index of each mapped field from the headers.
    /// </summary>
    private readonly AdHocColumnMapper _columnMapper = new();

    /// <summary>
    /// Only the headers are returned, so a file with a header row and no data rows passes here.
    /// PreviewAsync is the call that requires data rows.
    /// </summary>
    public async Task<Result<AdHocInspectResult>> InspectAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var table = await ReadTableAsync(filePath, requireDataRows: false, cancellationToken);
        return table.IsFailure
            ? Result.Failure<AdHocInspectResult>(table.Error)
            : Result.Success(new AdHocInspectResult { Headers = table.Value.Headers });
    }

    /// <summary>
    /// Always previews for WhatsApp Desktop, with no mobile-column override and no catalog
    /// template. The column mapper alone must therefore find the mobile column.
    /// </summary>
    public Task<Result<AdHocPreview>> PreviewAsync(
        string filePath,
        IReadOnlyList<string> mainMessages,
        Guid? templateId,
        string? introContent = null,
        CancellationToken cancellationToken = default) =>
        PreviewAsync(new AdHocPreviewRequest
        {
            FilePath = filePath,
            MainMessages = mainMessages,
            TemplateId = templateId,
            IntroContent = introContent,
            Provider = CommunicationProvider.WhatsAppDesktop
        }, cancellationToken);

    /// <summary>
    /// A row is invalid when its mobile number is missing or malformed, or, for API sends, when a
    /// template parameter has no value; invalid rows are shown but never queued. Placeholders that
    /// match no column fail the whole preview, since every row would go out with them unfilled.
    /// Variants are handed out in turn (row 1 gets message 1, row 2 message 2, ...).
    /// </summary>
    public async Task<Result<AdHocPreview>> PreviewAsync(AdHocPreviewRequest request, CancellationToken cancellationToken = default)
    {
        // Data rows are required here, so table.Rows[0] used in the placeholder check below always
        // exists.
        var tableResult = await ReadTableAsync(request.FilePath, requireDataRows: true, cancellationToken);
        if (tableResult.IsFailure)
            return Result.Failure<AdHocPreview>(tableResult.Error);

        // Content is resolved before columns are mapped, so a missing template or empty message
        // list is reported even when the headers are also wrong.
        var contentResult = await ResolveContentAsync(request, cancellationToken);
        if (contentResult.IsFailure)
            return Result.Failure<AdHocPreview>(contentResult.Error);

        var table = tableResult.Value;
        var content = contentResult.Value;
        // A mobile column chosen by the user is passed as an override keyed by the mobile field;
        // with none, the mapper works from the headers alone.
        var overrides = string.IsNullOrWhiteSpace(request.MobileHeaderName)
            ? null
            : new Dictionary<string, string> { [AdHocSendFields.MobileNumber] = request.MobileHeaderName! };
        var map = _columnMapper.ResolveColumnIndexes(table.Headers, overrides);
        if (!map.IsSuccess)
            return Result.Failure<AdHocPreview>(new Error("ad_hoc_file_invalid", map.ErrorMessage!, ErrorType.Validation));

        var columns = map.Columns!;
        // A successful mapping does not have to include the mobile column, so its absence is
        // checked on its own and reported as a request to pick the column.
        if (!columns.TryGetValue(AdHocSendFields.MobileNumber, out var mobileIndex))
            return Result.Failure<AdHocPreview>(new Error("ad_hoc_file_invalid", "Select which spreadsheet column contains the mobile number.", ErrorType.Validation));

        // API sends skip this check because their text comes from the catalog template; there,
        // each row is checked for empty template parameters through MissingParameter instead.
        if (request.Provider != CommunicationProvider.WhatsAppApi)
        {
            // The first row's variables serve as the set of known placeholder names for the whole
            // file.
            var known = BuildVariables(table.Headers, table.Rows[0], columns);
            // The intro is searched as well, so a misspelt name in the intro also fails the
            // preview; an empty intro has no matches. Only the first unknown name found is
            // reported.
            var unknown = content.Messages.Append(content.Intro)
                .SelectMany(text => Placeholder.Matches(text).Cast<Match>().Select(match => match.Groups[1].Value.Trim()))
                .FirstOrDefault(name => !known.ContainsKey(name));
            if (unknown is not null)
                return Result.Failure<AdHocPreview>(new Error("ad_hoc_placeholder_unknown", $"{{{{{unknown}}}}} does not match any column in the file.", ErrorType.Validation));
        }

        var rows = new List<AdHocPreviewRow>(table.Rows.Count);
        // Every row is rendered, invalid ones included, so the preview can show them with their
        // error next to the rendered text.
        for (var index = 0; index < table.Rows.Count; index++)
        {
            var cells = table.Rows[index];
            var variables = BuildVariables(table.Headers, cells, columns);
            // Null means the cell is empty or not a reachable number; the row then gets an error
            // below but keeps the raw cell text.
            var mobile = NormalizeMobile(cells[mobileIndex]);
            // Variants rotate by row position. With 3 messages, rows at index 0, 1, 2, 3, 4 get
            // messages 0, 1, 2, 0, 1. Messages always has at least one entry here, because
            // ResolveContentAsync fails otherwise.
            var messageIndex = index % content.Messages.Count;
            // A blank customer name is turned into a null DisplayName below, so a row with an
            // empty name cell shows no name rather than an empty one.
            var name = variables.TryGetValue(AdHocSendFields.CustomerName, out var value) ? value.ToString() : null;
            // For an invalid mobile, the trimmed raw cell is shown so the user sees what was
            // typed. A valid mobile can still fail the row when a template parameter has no value.
            // For desktop sends ParameterNames is empty.
            rows.Add(new AdHocPreviewRow
            {
                // The header is row 1, so numbers match what the user sees in Excel.
                RowNumber = index + 2,
                MobileNumber = mobile ?? cells[mobileIndex].Trim(),
                ErrorMessage = mobile is null
                    ? string.IsNullOrWhiteSpace(cells[mobileIndex]) ? "Mobile number is missing." : $"'{cells[mobileIndex].Trim()}' is not a valid mobile number."
                    : MissingParameter(content.ParameterNames, variables),
                DisplayName = string.IsNullOrWhiteSpace(name) ? null : name,
                Variables = variables,
                RenderedBody = await templateRenderer.RenderAsync(content.Messages[messageIndex], variables, cancellationToken),
                SelectedMessageIndex = messageIndex,
                RenderedIntroBody = string.IsNullOrWhiteSpace(content.Intro)
                    ? string.Empty
                    : await templateRenderer.RenderAsync(content.Intro, variables, cancellationToken)
            });
        }

        // Meta parameter names are stored serialized only when the catalog template has any;
        // otherwise the field is null. MobileHeaderName holds the actual header text of the mobile
        // column, which QueueSendAsync later saves as the column mapping.
        return Result.Success(new AdHocPreview
        {
            FilePath = request.FilePath,
            SourceFileName = Path.GetFileName(request.FilePath),
            MainMessages = content.Messages,
            TemplateId = content.TemplateId,
            CatalogTemplateId = content.CatalogTemplateId,
            MetaTemplateName = content.MetaTemplateName,
            MetaLanguage = content.MetaLanguage,
            MetaParameterNames = content.ParameterNames.Count > 0 ? MetaTemplatePlaceholderMapper.SerializeParameterNames(content.ParameterNames) : null,
            IntroContent = content.Intro,
            Provider = request.Provider,
            Headers = table.Headers,
            MobileHeaderName = table.Headers[mobileIndex],
            Rows = rows
        });
    }

    /// <summary>
    /// WhatsApp Desktop only needs the user's session, which the queue checks before each send;
    /// the API needs stored credentials.
    /// </summary>
    public Task<Result> EnsureProviderReadyAsync(CommunicationProvider provider, CancellationToken cancellationToken = default) =>
        provider switch
        {
            CommunicationProvider.WhatsAppApi => apiCatalog.EnsureCredentialsAsync(cancellationToken),
            CommunicationProvider.WhatsAppDesktop => Task.FromResult(Result.Success()),
            _ => Task.FromResult(Result.Failure(new Error(
                "provider_unavailable",
                $"{provider} cannot send one-time messages. Choose WhatsApp Desktop or WhatsApp API.",
                ErrorType.Business)))
        };

    /// <summary>
    /// Each valid row gets a main job and, when it has an intro, an intro job at the same time; the
    /// processor holds the main back until the intro is sent or skipped. Turning on Auto Send saves
    /// the typed messages as a template first, because the watcher sends from a saved template, and
    /// marks this file as processed so the watcher does not send it a second time.
    /// </summary>
    public async Task<Result<Guid>> QueueSendAsync(AdHocQueueRequest request, CancellationToken cancellationToken = default)
    {
        var preview = request.Preview;
        // Checked first, so an empty preview never reaches template saving or Auto Send settings.
        if (preview.ValidCount == 0)
            return Result.Failure<Guid>(new Error("ad_hoc_no_valid_rows", "No row has a valid mobile number, so nothing was queued.", ErrorType.Validation));

        // Runs before any template, setting or batch is written, so a provider that is not ready
        // leaves nothing behind.
        var ready = await EnsureProviderReadyAsync(preview.Provider, cancellationToken);
        if (ready.IsFailure)
            return Result.Failure<Guid>(ready.Error);

        var templateId = preview.TemplateId;
        if (request.EnableAutoSend)
        {
            // API batches keep no one-time-send template because their text comes from the catalog
            // template; its id goes to the watch settings instead.
            if (preview.Provider != CommunicationProvider.WhatsAppApi)
            {
                // updateIntroContent is true only when the preview has a non-empty intro.
                var carried = await templateService.CarryForwardAsync(
                    preview.MainMessages,
                    preview.IntroContent,
                    preview.TemplateId,
                    request.Name,
                    updateIntroContent: preview.IntroContent.Length > 0,
                    cancellationToken);
                if (carried.IsFailure)
                    return Result.Failure<Guid>(carried.Error);
                // From here on the batch points at the carried-forward template rather than the
                // one the preview was built from.
                templateId = carried.Value.Id;
            }

            // The watch settings get the file's extension, its headers and the mobile column
            // picked in the preview. They also get the carried-forward template id (or the
            // preview's own id for API sends) and the catalog template id. A missing watch folder
            // path is passed as an empty string.
            var enabled = await watchSettings.EnableAutoSendAsync(
                request.WatchFolderPath ?? string.Empty,
                Path.GetExtension(preview.FilePath),
                preview.Headers,
                templateId,
                preview.MobileHeaderName,
                preview.Provider,
                preview.CatalogTemplateId,
                cancellationToken);
            if (enabled.IsFailure)
                return Result.Failure<Guid>(enabled.Error);
        }

        var now = DateTimeOffset.UtcNow;
        // With a preferred time, every job in the batch is scheduled at its next occurrence after
        // now; otherwise jobs are due at once. Intro and main jobs of a row share the same time.
        var scheduled = request.PreferredSendTime is { } time ? PreferredSendScheduler.NextOccurrence(time, now) : now;
        // The batch keeps its own copy of the text: the message list is serialized as JSON. The
        // column mapping records only the mobile header, keyed by the mobile field name.
        var batch = new AdHocBatch
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            SourceFileName = preview.SourceFileName,
            TemplateId = templateId,
            CatalogTemplateId = preview.CatalogTemplateId,
            Provider = preview.Provider,
            TemplateContent = preview.TemplateContent,
            MessagesJson = JsonSerializer.Serialize(preview.MainMessages),
            IntroContent = preview.IntroContent,
            MetaTemplateName = preview.MetaTemplateName,
            MetaLanguage = preview.MetaLanguage,
            MetaParameterNames = preview.MetaParameterNames,
            ColumnMappingJson = JsonSerializer.Serialize(new Dictionary<string, string?> { [AdHocSendFields.MobileNumber] = preview.MobileHeaderName }),
            Source = request.Source,
            Status = AdHocBatchStatus.Queued,
            PreferredSendTime = request.PreferredSendTime,
            CreatedOn = now,
            QueuedOn = now
        };

        // RowNumber is copied from the preview, so dropped invalid rows leave gaps. For example,
        // rows 2, 3 and 5 are queued when row 4 had a bad number.
        foreach (var previewRow in preview.Rows.Where(row => row.IsValid))
        {
            var row = new AdHocBatchRow
            {
                Id = Guid.NewGuid(),
                BatchId = batch.Id,
                RowNumber = previewRow.RowNumber,
                DisplayName = previewRow.DisplayName,
                MobileNumber = previewRow.MobileNumber,
                VariablesJson = JsonSerializer.Serialize(previewRow.Variables.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString() ?? string.Empty)),
                RenderedBody = previewRow.RenderedBody,
                RenderedIntroBody = previewRow.RenderedIntroBody,
                SelectedMessageIndex = previewRow.SelectedMessageIndex
            };
            // Only rows whose rendered intro has text get an intro job, and it is added before the
            // main job.
            if (!string.IsNullOrWhiteSpace(row.RenderedIntroBody))
                row.QueueItems.Add(NewJob(row, CommunicationMessageKind.Intro, batch.Provider, scheduled));
            row.QueueItems.Add(NewJob(row, CommunicationMessageKind.Main, batch.Provider, scheduled));
            batch.Rows.Add(row);
        }

        // Totals are set before the first save, so the history list shows the row count as soon as
        // the batch exists.
        ApplyAggregates(batch);
        // The batch, its rows and their jobs are inserted together in one SaveChangesAsync through
        // the navigation collections.
        using (var db = await dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            db.AdHocBatches.Add(batch);
            await db.SaveChangesAsync(cancellationToken);
        }

        // Runs only after the batch has been saved. It records the source file name with the queue
        // time.
        if (request.EnableAutoSend)
            await watchSettings.MarkProcessedAsync(preview.SourceFileName, now, cancellationToken);

        return Result.Success(batch.Id);
    }

    /// <summary>
    /// The failure is kept as a cancelled batch without rows, named after the reason, so it shows
    /// in the one-time-send history next to the batches that did go out.
    /// </summary>
    public async Task<Result<Guid>> RecordAutoSendFailureAsync(
        string? sourceFileName,
        string reason,
        IReadOnlyList<string>? mainMessages = null,
        Guid? templateId = null,
        string? introContent = null,
        CancellationToken cancellationToken = default)
    {
        // Messages may normalize to an empty list, in which case TemplateContent below falls back
        // to an empty string.
        var messages = OneTimeSendMessageSet.Normalize(mainMessages);
        var now = DateTimeOffset.UtcNow;
        // Status is Cancelled and CompletedOn equals CreatedOn, so ApplyAggregates leaves the
        // batch as it is and history shows it as finished at once.
        var batch = new AdHocBatch
        {
            Id = Guid.NewGuid(),
            Name = $"Auto Send failed: {reason}",
            SourceFileName = sourceFileName,
            TemplateId = templateId,
            TemplateContent = messages.FirstOrDefault() ?? string.Empty,
            MessagesJson = JsonSerializer.Serialize(messages),
            IntroContent = introContent ?? string.Empty,
            Source = OneTimeSendSource.Auto,
            Status = AdHocBatchStatus.Cancelled,
            CreatedOn = now,
            CompletedOn = now
        };
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        db.AdHocBatches.Add(batch);
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success(batch.Id);
    }

    public async Task<IReadOnlyList<AdHocBatchListItem>> SearchAsync(AdHocBatchSearchRequest request, CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Every matching batch is loaded before paging, because sorting has to happen in memory.
        var batches = await FilterBatches(db, request).ToListAsync(cancellationToken);
        // SQLite cannot order by DateTimeOffset, so the newest-first order is applied here.
        return batches.OrderByDescending(batch => batch.CreatedOn)
            .Skip(Math.Max(0, request.Skip))
            .Take(request.Take)
            .Select(MapBatch)
            .ToList();
    }

    /// <summary>
    /// Uses the same filter as SearchAsync but counts in the database, so the total agrees with the
    /// pages SearchAsync returns.
    /// </summary>
    public async Task<int> CountAsync(AdHocBatchSearchRequest request, CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await FilterBatches(db, request).CountAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AdHocBatchRowItem>> SearchBatchRowsAsync(
        Guid batchId,
        string? text,
        AdHocBatchRowStatus? rowStatus,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Rows are ordered by spreadsheet row number and paged in the query. Jobs and their logs
        // are included because MapRow reads both.
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await FilterRows(db, batchId, text, rowStatus)
            .OrderBy(row => row.RowNumber)
            .Skip(Math.Max(0, skip))
            .Take(take)
            .Include(row => row.QueueItems).ThenInclude(job => job.Logs)
            .ToListAsync(cancellationToken);
        return rows.Select(MapRow).ToList();
    }

    public async Task<int> CountBatchRowsAsync(
        Guid batchId,
        string? text,
        AdHocBatchRowStatus? rowStatus,
        CancellationToken cancellationToken = default)
    {
        // Counts with the same filter as SearchBatchRowsAsync, so paging totals line up.
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await FilterRows(db, batchId, text, rowStatus).CountAsync(cancellationToken);
    }

    /// <summary>
    /// Null for an unknown id; the list screen then shows no rows. Rows are paged through
    /// SearchBatchRowsAsync instead of being loaded here.
    /// </summary>
    public async Task<AdHocBatchDetail> GetDetailAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Read-only lookup, so no tracking is needed.
        var batch = await db.AdHocBatches.AsNoTracking().FirstOrDefaultAsync(item => item.Id == batchId, cancellationToken);
        return batch is null
            ? null!
            : new AdHocBatchDetail
            {
                Header = MapBatch(batch),
                MainMessages = OneTimeSendMessageSet.Deserialize(batch.MessagesJson, batch.TemplateContent),
                TemplateId = batch.TemplateId,
                IntroContent = batch.IntroContent
            };
    }

    public async Task<Result<AdHocCopySeed>> CreateCopySeedAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        // Only the batch's content, ids and provider go into the seed; no rows are copied.
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var batch = await db.AdHocBatches.AsNoTracking().FirstOrDefaultAsync(item => item.Id == batchId, cancellationToken);
        if (batch is null)
            return Result.Failure<AdHocCopySeed>(BatchNotFound());

        return Result.Success(new AdHocCopySeed
        {
            SourceBatchId = batch.Id,
            Name = batch.Name,
            MainMessages = OneTimeSendMessageSet.Deserialize(batch.MessagesJson, batch.TemplateContent),
            TemplateId = batch.TemplateId,
            IntroContent = batch.IntroContent,
            CatalogTemplateId = batch.CatalogTemplateId,
            Provider = batch.Provider
        });
    }

    /// <summary>
    /// Only the failed or cancelled jobs of a failed row are reopened: an intro that already went
    /// out is not sent again, and the main job still waits for a reopened intro.
    /// </summary>
    public async Task<Result<int>> RetryFailedAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        // Loaded with tracking and with rows and jobs, because the statuses changed below are
        // saved through this same context.
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var batch = await db.AdHocBatches
            .Include(item => item.Rows).ThenInclude(row => row.QueueItems)
            .FirstOrDefaultAsync(item => item.Id == batchId, cancellationToken);
        if (batch is null)
            return Result.Failure<int>(BatchNotFound());

        var now = DateTimeOffset.UtcNow;
        // Materialized before the loop changes row statuses, so the returned count equals the
        // number of rows reopened.
        var failedRows = batch.Rows.Where(row => row.Status == AdHocBatchRowStatus.Failed).ToList();
        foreach (var row in failedRows)
        {
            row.Status = AdHocBatchRowStatus.Pending;
            row.LastError = null;
            // The retry counter is reset so the job gets its full allowance again. The schedule
            // moves to now, so a batch with a preferred time retries at once.
            foreach (var job in row.QueueItems.Where(job => job.Status is CommunicationQueueStatus.Failed or CommunicationQueueStatus.Cancelled))
            {
                job.Status = CommunicationQueueStatus.Pending;
                job.RetryCount = 0;
                job.ScheduledTime = now;
            }
        }

        // Reopened rows are Pending, so unless the batch is Paused, Draft or Cancelled it returns
        // to Queued or Sending and CompletedOn is cleared.
        ApplyAggregates(batch);
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success(failedRows.Count);
    }

    /// <summary>
    /// API sends may only use approved catalog templates; the other channels use the saved
    /// one-time-send templates.
    /// </summary>
    public async Task<IReadOnlyList<AdHocTemplateOption>> ListTemplatesAsync(
        CommunicationProvider provider = CommunicationProvider.WhatsAppWebPlaywright,
        CancellationToken cancellationToken = default)
    {
        // The API branch returns catalog options as they are; no one-time-send templates are mixed
        // in.
        if (provider == CommunicationProvider.WhatsAppApi)
            return await apiCatalog.ListApprovedAsync(cancellationToken);

        // Each saved template's message list is read back from its JSON, with its Content as the
        // fallback.
        return (await templateService.ListAsync(cancellationToken))
            .Select(template => new AdHocTemplateOption
            {
                TemplateId = template.Id,
                Name = template.Name,
                MainMessages = OneTimeSendMessageSet.Deserialize(template.MessagesJson, template.Content),
                IntroContent = template.IntroContent
            })
            .ToList();
    }

    public async Task RefreshBatchAggregatesAsync(Guid batchId, CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Only rows are loaded, not jobs, because the aggregates read row status alone. An unknown
        // id is ignored.
        var batch = await db.AdHocBatches.Include(item => item.Rows).FirstOrDefaultAsync(item => item.Id == batchId, cancellationToken);
        if (batch is null)
            return;

        ApplyAggregates(batch);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Totals are recounted from the rows every time, so retries and late failures never leave
    /// them drifting. A batch is finished once no row can still send; reopened rows take it back
    /// to Queued, or to Sending when part of it has gone out. Cancelled and draft batches keep
    /// their status.
    /// </summary>
    public static void ApplyAggregates(AdHocBatch batch)
    {
        // Counts are updated even for Draft and Cancelled batches; only their status is left
        // alone.
        batch.TotalCount = batch.Rows.Count;
        batch.SentCount = batch.Rows.Count(row => row.Status == AdHocBatchRowStatus.Sent);
        batch.FailedCount = batch.Rows.Count(row => row.Status == AdHocBatchRowStatus.Failed);
        if (batch.Status is AdHocBatchStatus.Draft or AdHocBatchStatus.Cancelled)
            return;

        // All is true for an empty row set, so a batch with no rows counts as finished. Example:
        // 10 rows with 8 Sent and 2 Failed give CompletedWithFailures; 10 Sent give Completed.
        if (batch.Rows.All(row => row.Status is AdHocBatchRowStatus.Sent or AdHocBatchRowStatus.Failed or AdHocBatchRowStatus.Cancelled))
        {
            batch.Status = batch.FailedCount > 0 ? AdHocBatchStatus.CompletedWithFailures : AdHocBatchStatus.Completed;
            // The first completion time is kept on later recounts of an already finished batch.
            batch.CompletedOn ??= DateTimeOffset.UtcNow;
            return;
        }

        // Reached only when some row can still send, so a batch reopened by a retry loses its
        // completion time.
        batch.CompletedOn = null;
        if (batch.Status != AdHocBatchStatus.Paused)
        {
            // Any row that has left Pending, including a Failed one, marks the batch as Sending.
            // Example: 3 Sent and 7 Pending give Sending; 10 Pending give Queued.
            batch.Status = batch.Rows.Any(row => row.Status != AdHocBatchRowStatus.Pending)
                ? AdHocBatchStatus.Sending
                : AdHocBatchStatus.Queued;
        }
    }

    /// <summary>
    /// Variables are stored as text; broken JSON gives no variables rather than stopping the queue.
    /// </summary>
    public static IReadOnlyDictionary<string, object> DeserializeVariables(string? variablesJson)
    {
        // Case-insensitive, to match the dictionary BuildVariables creates when the rows are
        // rendered.
        var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(variablesJson))
            return variables;

        try
        {
            // A JSON literal null deserializes to null and falls back to an empty collection; null
            // values become empty strings.
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string?>>(variablesJson!) ?? [])
                variables[pair.Key] = pair.Value ?? string.Empty;
        }
        catch (JsonException)
        {
        }

        return variables;
    }

    /// <summary>
    /// Placeholders are named after the file's own headers, so every header is a variable; the
    /// mapped fields (CustomerName, DueDate, ...) are added where no header already has that name.
    /// </summary>
    private static Dictionary<string, object> BuildVariables(
        IReadOnlyList<string> headers,
        IReadOnlyList<string> cells,
        IReadOnlyDictionary<string, int> columns)
    {
        // Case-insensitive, so headers 'Name' and 'name' are one variable and the first column
        // wins. Blank headers are skipped, and a row shorter than the headers gives empty strings
        // for the missing cells.
        var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headers.Count; index++)
        {
            var header = headers[index]?.Trim();
            if (!string.IsNullOrEmpty(header) && !variables.ContainsKey(header!))
                variables[header!] = index < cells.Count ? cells[index] ?? string.Empty : string.Empty;
        }

        // Mapped fields only fill gaps, so a header whose text equals a mapped field name keeps
        // its own cell value.
        foreach (var pair in AdHocColumnMapper.BuildVariables(cells, columns))
        {
            if (!variables.ContainsKey(pair.Key))
                variables[pair.Key] = pair.Value ?? string.Empty;
        }

        return variables;
    }

    /// <summary>
    /// Spaces, dashes and brackets are dropped and a leading + kept; anything else, or fewer than 8
    /// or more than 15 digits (the E.164 limit), is not a number WhatsApp can reach.
    /// </summary>
    private static string? NormalizeMobile(string? value)
    {
        // Examples: '+12 (345) 678-901' keeps the plus and gives '+12345678901' (11 digits);
        // '12.345.678' fails on the dots; '1234567' fails with 7 digits; an empty cell has no
        // digits and fails. Only one leading plus is removed, so '++123456789' fails on the second
        // plus.
        var text = value?.Trim() ?? string.Empty;
        var hasPlus = text.StartsWith("+", StringComparison.Ordinal);
        var body = hasPlus ? text.Substring(1) : text;
        if (body.Any(character => character is not ((>= '0' and <= '9') or ' ' or '-' or '(' or ')')))
            return null;

        var digits = new string(body.Where(character => character is >= '0' and <= '9').ToArray());
        return digits.Length is < 8 or > 15 ? null : (hasPlus ? "+" : string.Empty) + digits;
    }

    private static string? MissingParameter(IReadOnlyList<string> parameterNames, IReadOnlyDictionary<string, object> variables)
    {
        // Returns the message for the first parameter whose mapped value is blank, or null when
        // every parameter has a value.
        var values = MetaTemplatePlaceholderMapper.MapParameterValues(parameterNames, variables);
        var index = values.ToList().FindIndex(string.IsNullOrWhiteSpace);
        return index < 0 ? null : MetaTemplatePlaceholderMapper.MissingParameterMessage(parameterNames[index]);
    }

    /// <summary>
    /// API sends take their text from the approved catalog template and have no intro. Desktop
    /// sends use the typed messages; a saved template fills in what was not typed, which is how
    /// the folder watcher sends from a template alone.
    /// </summary>
    private async Task<Result<PreviewContent>> ResolveContentAsync(AdHocPreviewRequest request, CancellationToken cancellationToken)
    {
        // API content has a single message and no intro, and TemplateId stays null. The language
        // falls back to the template's Language when MetaLanguage is blank.
        if (request.Provider == CommunicationProvider.WhatsAppApi)
        {
            if (request.CatalogTemplateId is not { } catalogTemplateId)
                return Result.Failure<PreviewContent>(WhatsAppApiAdHocCatalogService.NotApprovedError());

            var approved = await apiCatalog.GetApprovedAsync(catalogTemplateId, cancellationToken);
            if (approved.IsFailure)
                return Result.Failure<PreviewContent>(approved.Error);

            var template = approved.Value;
            return Result.Success(new PreviewContent(
                [template.Content],
                string.Empty,
                null,
                template.Id,
                template.MetaTemplateName,
                string.IsNullOrWhiteSpace(template.MetaLanguage) ? template.Language : template.MetaLanguage,
                MetaTemplatePlaceholderMapper.ResolveParameterNames(template.MetaParameterNames, template.Content)));
        }

        // Typed messages take precedence over the saved template when present.
        var messages = OneTimeSendMessageSet.Normalize(request.MainMessages);
        var intro = request.IntroContent;
        // The saved template is loaded only when something is missing. A null intro takes the
        // template's intro, but an empty string counts as a chosen "no intro" and is kept.
        if (request.TemplateId is { } templateId && (messages.Count == 0 || intro is null))
        {
            var saved = await templateService.GetAsync(templateId, cancellationToken);
            if (saved is null)
                return Result.Failure<PreviewContent>(new Error("template_not_found", "The selected one-time-send template was not found.", ErrorType.NotFound));

            if (messages.Count == 0)
                messages = OneTimeSendMessageSet.Deserialize(saved.MessagesJson, saved.Content);
            intro ??= saved.IntroContent;
        }

        // Also reached when a saved template itself yields no messages.
        if (messages.Count == 0)
            return Result.Failure<PreviewContent>(new Error(ErrorCodes.Validation, "Enter at least one main message (1–5), or pick a template.", ErrorType.Validation));

        // The intro is trimmed here, so whitespace alone becomes no intro. TemplateId is the
        // requested one even when typed messages replaced the template's.
        return Result.Success(new PreviewContent(messages, intro?.Trim() ?? string.Empty, request.TemplateId, null, null, null, []));
    }

    /// <summary>
    /// The first reader that accepts the file type reads it; read errors come back as a failure
    /// the screen can show, not as an exception.
    /// </summary>
    private async Task<Result<SpreadsheetTable>> ReadTableAsync(string filePath, bool requireDataRows, CancellationToken cancellationToken)
    {
        // Checked up front so a missing path gives a validation error rather than a reader
        // exception.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Result.Failure<SpreadsheetTable>(new Error("ad_hoc_file_invalid", "The spreadsheet file was not found.", ErrorType.Validation));

        // Readers are tried in the order they were injected, and the first that accepts the path
        // is used.
        var reader = readers.FirstOrDefault(candidate => candidate.CanRead(filePath));
        if (reader is null)
            return Result.Failure<SpreadsheetTable>(new Error("ad_hoc_file_invalid", "Unsupported file type. Use .xlsx or .csv.", ErrorType.Validation));

        SpreadsheetTable table;
        try
        {
            table = await reader.ReadAsync(filePath, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Result.Failure<SpreadsheetTable>(new Error("ad_hoc_file_invalid", $"The spreadsheet could not be read: {ex.Message}", ErrorType.Validation));
        }

        // A file without headers cannot be mapped, so it fails even when only inspecting.
        if (table.Headers.Count == 0)
            return Result.Failure<SpreadsheetTable>(new Error("ad_hoc_file_invalid", "The spreadsheet has no header row.", ErrorType.Validation));
        if (requireDataRows && table.Rows.Count == 0)
            return Result.Failure<SpreadsheetTable>(new Error("ad_hoc_file_invalid", "The spreadsheet has no data rows.", ErrorType.Validation));

        return Result.Success(table);
    }

    /// <summary>
    /// Read-only; the status filter and the text filter combine with AND.
    /// </summary>
    private static IQueryable<AdHocBatch> FilterBatches(DesktopDbContext db, AdHocBatchSearchRequest request)
    {
        var query = db.AdHocBatches.AsNoTracking();
        if (request.Status is { } status)
            query = query.Where(batch => batch.Status == status);
        if (!string.IsNullOrWhiteSpace(request.Text))
        {
            var pattern = $"%{request.Text!.Trim()}%";
            // The trimmed text matches anywhere in the batch name or the source file name.
            query = query.Where(batch => EF.Functions.Like(batch.Name, pattern) || EF.Functions.Like(batch.SourceFileName!, pattern));
        }

        return query;
    }

    private static IQueryable<AdHocBatchRow> FilterRows(DesktopDbContext db, Guid batchId, string? text, AdHocBatchRowStatus? rowStatus)
    {
        // Always scoped to one batch; the status and text filters narrow it further.
        var query = db.AdHocBatchRows.AsNoTracking().Where(row => row.BatchId == batchId);
        if (rowStatus is { } status)
            query = query.Where(row => row.Status == status);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var pattern = $"%{text!.Trim()}%";
            // The trimmed text matches anywhere in the mobile number or the display name.
            query = query.Where(row => EF.Functions.Like(row.MobileNumber, pattern) || EF.Functions.Like(row.DisplayName!, pattern));
        }

        return query;
    }

    /// <summary>
    /// The provider is stored as its enum name. Every new job starts as Pending at the given
    /// schedule.
    /// </summary>
    private static CommunicationQueueItem NewJob(AdHocBatchRow row, CommunicationMessageKind kind, CommunicationProvider provider, DateTimeOffset scheduled) => new()
    {
        Id = Guid.NewGuid(),
        AdHocBatchRowId = row.Id,
        MessageKind = kind,
        Provider = provider.ToString(),
        ScheduledTime = scheduled,
        Status = CommunicationQueueStatus.Pending
    };

    /// <summary>
    /// A null source file name becomes an empty string for display.
    /// </summary>
    private static AdHocBatchListItem MapBatch(AdHocBatch batch) => new()
    {
        BatchId = batch.Id,
        Name = batch.Name,
        SourceFileName = batch.SourceFileName ?? string.Empty,
        Status = batch.Status,
        Source = batch.Source,
        TotalCount = batch.TotalCount,
        SentCount = batch.SentCount,
        FailedCount = batch.FailedCount,
        CreatedOn = batch.CreatedOn,
        QueuedOn = batch.QueuedOn,
        CompletedOn = batch.CompletedOn
    };

    /// <summary>
    /// The intro outcome is the intro job's latest log ("Sent", "Intro skipped — saved contact",
    /// ...), which says more than its status.
    /// </summary>
    private static AdHocBatchRowItem MapRow(AdHocBatchRow row)
    {
        // The first job of each kind is used. QueueStatus below comes from the main job, and
        // LogStatus from the newest log across all of the row's jobs.
        var main = row.QueueItems.FirstOrDefault(job => job.MessageKind == CommunicationMessageKind.Main);
        var intro = row.QueueItems.FirstOrDefault(job => job.MessageKind == CommunicationMessageKind.Intro);
        return new AdHocBatchRowItem
        {
            RowId = row.Id,
            RowNumber = row.RowNumber,
            MobileNumber = row.MobileNumber,
            DisplayName = row.DisplayName,
            Status = row.Status,
            QueueStatus = main?.Status.ToString(),
            LogStatus = row.QueueItems.SelectMany(job => job.Logs).OrderByDescending(log => log.CreatedOn).FirstOrDefault()?.Status.ToString(),
            LastError = row.LastError,
            SelectedMessageIndex = row.SelectedMessageIndex,
            IntroOutcome = intro is null
                ? null
                : intro.Logs.OrderByDescending(log => log.CreatedOn).FirstOrDefault()?.Response ?? intro.Status.ToString()
        };
    }

    /// <summary>
    /// Shared by CreateCopySeedAsync and RetryFailedAsync when the batch id is unknown.
    /// </summary>
    private static Error BatchNotFound() => new("ad_hoc_batch_not_found", "The batch was not found.", ErrorType.NotFound);

    /// <summary>
    /// Carries resolved content from ResolveContentAsync to PreviewAsync. Desktop content has null
    /// catalog and Meta fields and empty ParameterNames; API content has a null TemplateId and an
    /// empty Intro.
    /// </summary>
    private sealed record PreviewContent(
        IReadOnlyList<string> Messages,
        string Intro,
        Guid? TemplateId,
        Guid? CatalogTemplateId,
        string? MetaTemplateName,
        string? MetaLanguage,
        IReadOnlyList<string> ParameterNames);
}
