/*
 * Supplies the WhatsApp templates that may be used for ad-hoc sends and checks that sending is
 * configured. Listing and single lookup each open a short-lived database context, read without
 * tracking and apply the same cloud-API approval check. A template in the list therefore also
 * passes GetApprovedAsync unless its row changes in between. EnsureCredentialsAsync stands apart:
 * it checks only the enabled flag, the access token and the phone number id.
 */
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Shared.Contracts.Enums;
using SELSAREN.Shared.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace SELSAREN.Desktop.Services.AdHoc;

public sealed class WhatsAppApiAdHocCatalogService(
    IDbContextFactory<DesktopDbContext> dbContextFactory,
    IWhatsAppApiCredentialStore credentialStore,
    IAppSettingsStore settingsStore,
    IOptions<WhatsAppApiOptions> options) : IWhatsAppApiAdHocCatalog
{
    public async Task<IReadOnlyList<AdHocTemplateOption>> ListApprovedAsync(CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(true);
        // The database filter narrows the rows to live, approved WhatsApp templates with a Meta
        // name, sorted by name; the approval check is then applied again in memory, so a row is
        // listed only if both accept it.
        var templates = await dbContext.Templates.AsNoTracking()
            .Where(template =>
                !template.IsDeleted &&
                template.Channel == CommunicationProvider.WhatsApp &&
                template.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved &&
                template.MetaTemplateName != null && template.MetaTemplateName != "")
            .OrderBy(template => template.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(true);

        return templates
            .Where(template => MetaTemplatePlaceholderMapper.IsApprovedForCloudApi(
                template.WhatsAppApprovalStatus, template.MetaTemplateName))
            .Select(MapOption)
            .ToList();
    }

    public async Task<Result<Template>> GetApprovedAsync(
        Guid catalogTemplateId,
        CancellationToken cancellationToken = default)
    {
        using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(true);
        // Lookup is by id and excludes deleted rows; a found template that fails the approval
        // check returns the same error that NotApprovedError builds.
        var template = await dbContext.Templates.AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Id == catalogTemplateId && !entity.IsDeleted, cancellationToken)
            .ConfigureAwait(true);
        if (template is null)
        {
            return Result.Failure<Template>(new Error(
                "ad_hoc_template_invalid",
                "The selected WhatsApp API template was not found.",
                ErrorType.NotFound));
        }

        if (!MetaTemplatePlaceholderMapper.IsApprovedForCloudApi(
                template.WhatsAppApprovalStatus, template.MetaTemplateName))
        {
            return Result.Failure<Template>(NotApprovedError());
        }

        return Result.Success(template);
    }

    public async Task<Result> EnsureCredentialsAsync(CancellationToken cancellationToken = default)
    {
        var settings = options.Value;
        if (!settings.Enabled)
        {
            return Result.Failure(new Error(
                "provider_unavailable",
                "WhatsApp API is disabled. Enable it in configuration before sending.",
                ErrorType.Business));
        }

        var accessToken = credentialStore.GetAccessToken();
        // A phone number id stored in app settings takes precedence; the configured option is used
        // only when the setting comes back null, so a blank stored value is kept and fails the
        // check below.
        var phoneNumberId = await settingsStore.GetAsync("WhatsAppApi.PhoneNumberId", cancellationToken)
            .ConfigureAwait(true)
            ?? settings.PhoneNumberId;

        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(phoneNumberId))
        {
            return Result.Failure(new Error(
                "provider_unavailable",
                "WhatsApp API access token and Phone Number ID are required in System Settings.",
                ErrorType.Business));
        }

        return Result.Success();
    }

    /// <summary>
    /// One shared error for unapproved templates, returned by GetApprovedAsync and open to other
    /// callers.
    /// </summary>
    public static Error NotApprovedError() => new(
        "whatsapp_api_template_not_approved",
        "Cannot send until a WhatsApp template is approved. Pick a Meta-approved template, or submit one from the Templates screen and wait for approval.",
        ErrorType.Business);

    /// <summary>
    /// Each catalog template becomes a single-message option with an empty intro; the Meta language
    /// falls back to the template's own language when it is blank.
    /// </summary>
    private static AdHocTemplateOption MapOption(Template template) => new()
    {
        TemplateId = template.Id,
        Name = template.Name,
        MainMessages = [template.Content],
        IntroContent = string.Empty,
        IsCatalogTemplate = true,
        MetaTemplateName = template.MetaTemplateName,
        MetaLanguage = string.IsNullOrWhiteSpace(template.MetaLanguage) ? template.Language : template.MetaLanguage,
        MetaParameterNames = template.MetaParameterNames,
        WhatsAppApprovalStatus = template.WhatsAppApprovalStatus
    };
}
