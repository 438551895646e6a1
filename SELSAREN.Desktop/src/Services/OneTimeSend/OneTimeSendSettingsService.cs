/*
 * Stores the one-time-send toggles as text in the app settings store under fixed keys and parses
 * them again on every read. A value that is missing or does not parse falls back to the interface
 * defaults, or to null for the preferred time. The intro-to-main delay is clamped when written,
 * and a jittered copy of it is derived on read to space the main message after the intro.
 */
using System.Globalization;
using SELSAREN.Desktop.Infrastructure.Persistence;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Keeps the one-time-send toggles in AppSettings, so the compose screen, the folder watcher and
/// the queue processor read the same values without a table of their own.
/// </summary>
public sealed class OneTimeSendSettingsService(IAppSettingsStore settingsStore) : IOneTimeSendSettingsService
{
    /// <summary>
    /// These key strings are what the store persists, so renaming one leaves values already saved
    /// under the old key unread.
    /// </summary>
    private const string IntroMessageEnabledKey = "OneTimeSend.IntroMessageEnabled";
    private const string IntroToMainDelayMinutesKey = "OneTimeSend.IntroToMainDelayMinutes";
    private const string PreferredSendTimeKey = "OneTimeSend.PreferredSendTime";
    /// <summary>
    /// The same format both writes and parses the preferred time with the invariant culture, so
    /// "09:05" round-trips; stored text in any other shape reads back as null.
    /// </summary>
    private const string TimeFormat = "HH:mm";

    public async Task<bool> GetIntroMessageEnabledAsync(CancellationToken cancellationToken = default) =>
        bool.TryParse(await settingsStore.GetAsync(IntroMessageEnabledKey, cancellationToken), out var enabled)
            ? enabled
            : IOneTimeSendSettingsService.DefaultIntroMessageEnabled;

    public Task SetIntroMessageEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        settingsStore.SetAsync(IntroMessageEnabledKey, enabled ? "true" : "false", cancellationToken);

    public async Task<int> GetIntroToMainDelayMinutesAsync(CancellationToken cancellationToken = default) =>
        int.TryParse(await settingsStore.GetAsync(IntroToMainDelayMinutesKey, cancellationToken), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            ? minutes
            : IOneTimeSendSettingsService.DefaultIntroToMainDelayMinutes;

    public Task SetIntroToMainDelayMinutesAsync(int minutes, CancellationToken cancellationToken = default) =>
        settingsStore.SetAsync(IntroToMainDelayMinutesKey, Clamp(minutes).ToString(CultureInfo.InvariantCulture), cancellationToken);

    public async Task<TimeSpan> GetIntroToMainDelayWithJitterAsync(CancellationToken cancellationToken = default)
    {
        var minutes = await GetIntroToMainDelayMinutesAsync(cancellationToken);
        // Scales the stored minutes by a random factor from 0.8 up to but not including 1.2; 10
        // minutes gives a delay between 8 and just under 12 minutes, and 0 minutes always gives
        // zero.
        return TimeSpan.FromMinutes(minutes * (0.8 + (Random.Shared.NextDouble() * 0.4)));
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

    /// <summary>
    /// Applied only on write, pinning the value into the interface's minimum and maximum; the
    /// getter returns whatever integer is stored.
    /// </summary>
    private static int Clamp(int minutes) => Math.Min(
        Math.Max(minutes, IOneTimeSendSettingsService.MinIntroToMainDelayMinutes),
        IOneTimeSendSettingsService.MaxIntroToMainDelayMinutes);
}
