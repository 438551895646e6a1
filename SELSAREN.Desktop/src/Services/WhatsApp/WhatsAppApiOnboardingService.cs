/*
 * Tracks the WhatsApp Cloud API onboarding wizard in one state row and answers its checks from
 * stored credentials, app settings, templates and customers. GetStateAsync creates the row on
 * first read and returns a detached copy. The mutating methods read that copy, change one field
 * and hand it to SaveStateAsync, which copies its values onto the stored row. Completed steps are
 * kept as a sorted JSON array of step numbers.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Infrastructure;
using SELSAREN.Desktop.Infrastructure.Persistence;
using SELSAREN.Desktop.Infrastructure.Persistence.Entities;
using SELSAREN.Shared.Contracts.Enums;

namespace SELSAREN.Desktop.Services.WhatsApp;

/// <summary>
/// Progress lives in the single onboarding row (Id 1), so the wizard resumes where it stopped after
/// a restart. The checks read what is really there (stored token and ids, local templates and
/// customers) rather than what the wizard remembers.
/// </summary>
public sealed class WhatsAppApiOnboardingService : IWhatsAppApiOnboardingService
{
    private readonly IDbContextFactory<DesktopDbContext> _dbContextFactory;
    private readonly IWhatsAppApiCredentialStore _credentialStore;
    private readonly IAppSettingsStore _appSettingsStore;
    private readonly IOptions<WhatsAppApiOptions> _options;

    public WhatsAppApiOnboardingService(
        IDbContextFactory<DesktopDbContext> dbContextFactory,
        IWhatsAppApiCredentialStore credentialStore,
        IAppSettingsStore appSettingsStore,
        IOptions<WhatsAppApiOptions> options)
    {
        _dbContextFactory = dbContextFactory;
        _credentialStore = credentialStore;
        _appSettingsStore = appSettingsStore;
        _options = options;
    }

    /// <summary>
    /// Steps are stored as their numbers; null or blank text means none is complete.
    /// </summary>
    public static HashSet<WhatsAppApiOnboardingStep> DeserializeSteps(string? completedStepsJson)
        => string.IsNullOrWhiteSpace(completedStepsJson)
            ? []
            : new HashSet<WhatsAppApiOnboardingStep>(JsonSerializer.Deserialize<List<WhatsAppApiOnboardingStep>>(completedStepsJson!) ?? []);

    /// <summary>
    /// Reads the stored flag that CompleteAsync sets; it does not re-run the checks below.
    /// </summary>
    public async Task<bool> IsCompleteAsync(CancellationToken cancellationToken = default)
        => (await GetStateAsync(cancellationToken)).IsComplete;

    public async Task<WhatsAppApiOnboardingState> GetStateAsync(CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Read without tracking, so the returned entity can be changed and passed to
        // SaveStateAsync without affecting this context.
        var state = await db.WhatsAppApiOnboardingStates.AsNoTracking().FirstOrDefaultAsync(item => item.Id == 1, cancellationToken);
        if (state is not null)
        {
            return state;
        }

        // The first read inserts the row, so even a read-only call writes to the database once.
        state = new WhatsAppApiOnboardingState { Id = 1 };
        db.WhatsAppApiOnboardingStates.Add(state);
        await db.SaveChangesAsync(cancellationToken);
        return state;
    }

    public async Task SaveStateAsync(WhatsAppApiOnboardingState state, CancellationToken cancellationToken = default)
    {
        // Forcing Id 1 makes any state object passed in update the single row, never add a second
        // one.
        state.Id = 1;
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await db.WhatsAppApiOnboardingStates.FirstOrDefaultAsync(item => item.Id == 1, cancellationToken);
        if (existing is null)
        {
            db.WhatsAppApiOnboardingStates.Add(state);
        }
        else
        {
            // SetValues copies the scalar values of the detached object onto the tracked row, so
            // only changed columns are updated.
            db.Entry(existing).CurrentValues.SetValues(state);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The ids saved by the wizard or Connect with Meta win over those in the configuration.
    /// </summary>
    public async Task<bool> IsWhatsAppConnectedAsync(CancellationToken cancellationToken = default)
    {
        // ?? replaces only a null setting; a stored empty string does not fall back to the
        // configuration and then fails the blank check below.
        var phoneNumberId = await _appSettingsStore.GetAsync(AppSettingsStore.WhatsAppPhoneNumberIdKey, cancellationToken) ?? _options.Value.PhoneNumberId;
        var wabaId = await _appSettingsStore.GetAsync(AppSettingsStore.WhatsAppWabaIdKey, cancellationToken) ?? _options.Value.WabaId;
        // All three must be present: the access token and both ids.
        return !string.IsNullOrWhiteSpace(_credentialStore.GetAccessToken())
            && !string.IsNullOrWhiteSpace(phoneNumberId)
            && !string.IsNullOrWhiteSpace(wabaId);
    }

    public async Task<bool> HasApprovedTemplateAsync(CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Soft-deleted templates do not count; only one with Approved status passes.
        return await db.Templates.AnyAsync(t => !t.IsDeleted && t.WhatsAppApprovalStatus == WhatsAppApprovalStatus.Approved, cancellationToken);
    }

    /// <summary>
    /// No import history is kept; every import, manual or from the watch folder, writes customers,
    /// so any customer row means one has run.
    /// </summary>
    public async Task<bool> HasImportedDataAsync(CancellationToken cancellationToken = default)
    {
        using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Customers.AnyAsync(cancellationToken);
    }

    public async Task MarkStepCompleteAsync(WhatsAppApiOnboardingStep step, CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(cancellationToken);
        var steps = DeserializeSteps(state.CompletedStepsJson);
        // HashSet.Add returns false for a step already recorded, so repeating a step writes
        // nothing.
        if (steps.Add(step))
        {
            // Sorted ascending before saving, so a stored [3,1] plus step 2 becomes [1,2,3], and
            // the text does not depend on the order the steps were done in.
            state.CompletedStepsJson = JsonSerializer.Serialize(steps.OrderBy(item => item));
            await SaveStateAsync(state, cancellationToken);
        }
    }

    public async Task SetMessagingModeAsync(WhatsAppApiMessagingMode mode, CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(cancellationToken);
        // Each mutating method re-reads the state first, so it saves on top of the latest row
        // rather than a copy the caller holds.
        state.MessagingMode = mode;
        await SaveStateAsync(state, cancellationToken);
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(cancellationToken);
        state.IsComplete = true;
        // CompletedOn is recorded in UTC.
        state.CompletedOn = DateTimeOffset.UtcNow;
        await SaveStateAsync(state, cancellationToken);
    }
}
