/*
 * Saves, lists and deletes one-time-send templates, each holding a name, optional intro text and
 * main messages normalized through OneTimeSendMessageSet. Create and update both run through
 * SaveAsync, which validates, trims and writes Content and MessagesJson together.
 * CarryForwardAsync chooses between them, updating a known template or creating one with a
 * generated name, and GetActiveAsync finds the template of the newest batch. Each method opens its
 * own short-lived context, so the entities it returns are no longer tracked.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Saved message sets for WhatsApp Desktop one-time sends. Content keeps the first message next to
/// the full JSON list so that readers that only know Content still get a message.
/// </summary>
public sealed class OneTimeSendTemplateService(IDbContextFactory<DesktopDbContext> dbContextFactory) : IOneTimeSendTemplateService
{
    public async Task<IReadOnlyList<OneTimeSendTemplate>> ListAsync(CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Read without tracking, so edits to the returned templates are not saved unless they go
        // back through UpdateAsync.
        return await db.OneTimeSendTemplates.AsNoTracking().OrderBy(template => template.Name).ToListAsync(cancellationToken);
    }

    public async Task<OneTimeSendTemplate?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.OneTimeSendTemplates.AsNoTracking().FirstOrDefaultAsync(template => template.Id == id, cancellationToken);
    }

    /// <summary>
    /// The template the newest batch was sent with: the last one the user actually used.
    /// </summary>
    public async Task<OneTimeSendTemplate?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var templateIds = await db.AdHocBatches.AsNoTracking()
            .Where(batch => batch.TemplateId != null)
            .Select(batch => new { batch.TemplateId, batch.CreatedOn })
            .ToListAsync(cancellationToken);
        // The ordering by CreatedOn runs in memory over every batch that has a template, not in
        // the query; with no such batch, latest is null and no second query runs.
        var latest = templateIds.OrderByDescending(batch => batch.CreatedOn).FirstOrDefault()?.TemplateId;
        return latest is null
            ? null
            : await db.OneTimeSendTemplates.AsNoTracking().FirstOrDefaultAsync(template => template.Id == latest, cancellationToken);
    }

    public async Task<Result<OneTimeSendTemplate>> CarryForwardAsync(
        IReadOnlyList<string> mainMessages,
        string? introContent = null,
        Guid? existingTemplateId = null,
        string? name = null,
        bool updateIntroContent = true,
        CancellationToken cancellationToken = default)
    {
        // A null id and an id whose template no longer exists both fall through to creating a new
        // template.
        var existing = existingTemplateId is { } id ? await GetAsync(id, cancellationToken) : null;
        if (existing is null)
            return await CreateAsync(string.IsNullOrWhiteSpace(name) ? $"One-Time Send {DateTime.Now:yyyy-MM-dd HH:mm}" : name!, mainMessages, introContent, cancellationToken);

        return await UpdateAsync(
            existing.Id,
            string.IsNullOrWhiteSpace(name) ? existing.Name : name!,
            mainMessages,
            updateIntroContent ? introContent : existing.IntroContent,
            cancellationToken);
    }

    public Task<Result<OneTimeSendTemplate>> CreateAsync(
        string name,
        IReadOnlyList<string> mainMessages,
        string? introContent = null,
        CancellationToken cancellationToken = default) =>
        SaveAsync(null, name, mainMessages, introContent, cancellationToken);

    public Task<Result<OneTimeSendTemplate>> UpdateAsync(
        Guid id,
        string name,
        IReadOnlyList<string> mainMessages,
        string? introContent = null,
        CancellationToken cancellationToken = default) =>
        SaveAsync(id, name, mainMessages, introContent, cancellationToken);

    /// <summary>
    /// The watch settings point at templates with a restricting key, so that pointer is cleared
    /// first; batches keep their own copy of the text and only lose the link.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var template = await db.OneTimeSendTemplates.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (template is null)
            return Result.Failure(new Error("template_not_found", "The template was not found.", ErrorType.NotFound));

        // The cleared pointer and the removal are written by the single SaveChangesAsync below, so
        // they commit together; only the first watch row pointing at the template is cleared.
        var watch = await db.OneTimeSendWatchSettings.FirstOrDefaultAsync(item => item.TemplateId == id, cancellationToken);
        if (watch is not null)
            watch.TemplateId = null;

        db.OneTimeSendTemplates.Remove(template);
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    private async Task<Result<OneTimeSendTemplate>> SaveAsync(
        Guid? id,
        string name,
        IReadOnlyList<string> mainMessages,
        string? introContent,
        CancellationToken cancellationToken)
    {
        // Normalizing first means the check below counts only non-blank, trimmed messages, so
        // slots holding only spaces fail it.
        var messages = OneTimeSendMessageSet.Normalize(mainMessages);
        // The name is checked first, so a blank name is reported even when the messages are also
        // missing.
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<OneTimeSendTemplate>(new Error(ErrorCodes.Validation, "Template name is required.", ErrorType.Validation));
        if (messages.Count == 0)
            return Result.Failure<OneTimeSendTemplate>(new Error(ErrorCodes.Validation, "Enter at least one main message.", ErrorType.Validation));

        using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // The template is fetched again in this context and tracked, so the assignments below
        // become an update; an id with no row is refused rather than created.
        var template = id is null
            ? null
            : await db.OneTimeSendTemplates.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (id is not null && template is null)
            return Result.Failure<OneTimeSendTemplate>(new Error("template_not_found", "The template was not found.", ErrorType.NotFound));

        if (template is null)
        {
            template = new OneTimeSendTemplate { Id = Guid.NewGuid(), CreatedOn = now };
            db.OneTimeSendTemplates.Add(template);
        }

        template.Name = name.Trim();
        // messages has at least one entry here because the empty case returned above.
        template.Content = messages[0];
        template.MessagesJson = JsonSerializer.Serialize(messages);
        // A null intro becomes an empty string, and surrounding whitespace is trimmed.
        template.IntroContent = introContent?.Trim() ?? string.Empty;
        // A new template gets the same instant for CreatedOn and UpdatedOn.
        template.UpdatedOn = now;
        await db.SaveChangesAsync(cancellationToken);
        return Result.Success(template);
    }
}
