using System.Globalization;
using SELSAREN.Desktop.Infrastructure.Persistence;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Keeps the one-time-send toggles in AppSettings, so the compose screen, the folder watcher and
/// the queue processor read the same values without a table of their own.
/// </summary>
public sealed class OneTimeSendSettingsService(IAppSettingsStore settingsStore) : IOneTimeSendSettingsService
{
    private const string IntroMessageEnabledKey = "OneTimeSend.IntroMessageEnabled";
    private const string IntroToMainDelayMinutesKey = "OneTimeSend.IntroToMainDelayMinutes";
    private const string PreferredSendTimeKey = "OneTimeSend.PreferredSendTime";
    private const string TimeFormat = "HH:mm";

    private static readonly Random Jitter = new();

    public async Task<bool> GetIntroMessageEnabledAsync(CancellationToken cancellationToken = default) =>
        bool.TryParse(await settingsStore.GetAsync(IntroMessageEnabledKey, cancellationToken), out var enabled)
            ? enabled
            : IOneTimeSendSettingsService.DefaultIntroMessageEnabled;

    public Task SetIntroMessageEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        settingsStore.SetAsync(IntroMessageEnabledKey, enabled ? "true" : "false", cancellationToken);

    /// <summary>
    /// A stored value is clamped on read too, so a hand-edited setting cannot stall or rush the
    /// main messages.
    /// </summary>
    public async Task<int> GetIntroToMainDelayMinutesAsync(CancellationToken cancellationToken = default) =>
        int.TryParse(await settingsStore.GetAsync(IntroToMainDelayMinutesKey, cancellationToken), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            ? Clamp(minutes)
            : IOneTimeSendSettingsService.DefaultIntroToMainDelayMinutes;

    public Task SetIntroToMainDelayMinutesAsync(int minutes, CancellationToken cancellationToken = default) =>
        settingsStore.SetAsync(IntroToMainDelayMinutesKey, Clamp(minutes).ToString(CultureInfo.InvariantCulture), cancellationToken);

    public async Task<TimeSpan> GetIntroToMainDelayWithJitterAsync(CancellationToken cancellationToken = default)
    {
        var minutes = await GetIntroToMainDelayMinutesAsync(cancellationToken);
        double factor;
        // Random is not thread-safe and the queue worker and the UI may ask at the same time.
        lock (Jitter)
        {
            factor = 0.8 + (Jitter.NextDouble() * 0.4);
        }

        return TimeSpan.FromMinutes(minutes * factor);
    }

    public async Task<TimeOnly?> GetPreferredSendTimeAsync(CancellationToken cancellationToken = default) =>
        TimeOnly.TryParseExact(await settingsStore.GetAsync(PreferredSendTimeKey, cancellationToken), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time
            : null;

    /// <summary>
    /// Null is stored as no value, which reads back as "send immediately".
    /// </summary>
    public Task SetPreferredSendTimeAsync(TimeOnly? preferredSendTime, CancellationToken cancellationToken = default) =>
        settingsStore.SetAsync(PreferredSendTimeKey, preferredSendTime?.ToString(TimeFormat, CultureInfo.InvariantCulture), cancellationToken);

    private static int Clamp(int minutes) => Math.Min(
        Math.Max(minutes, IOneTimeSendSettingsService.MinIntroToMainDelayMinutes),
        IOneTimeSendSettingsService.MaxIntroToMainDelayMinutes);
}
