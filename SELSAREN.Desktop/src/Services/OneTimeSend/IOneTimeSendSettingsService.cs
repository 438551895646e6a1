using System;
using System.Threading;
using System.Threading.Tasks;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>One-time-send behaviour toggles, shared by manual + auto-send paths.</summary>
public interface IOneTimeSendSettingsService
{
    /// <summary>
    /// Returns whether the auto-send intro greeting (U1) is sent before the main message (U2).
    /// Default is <c>true</c>.
    /// </summary>
    Task<bool> GetIntroMessageEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the intro-greeting toggle. When <c>false</c>, only U2 is sent for incoming rows.
    /// </summary>
    Task SetIntroMessageEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>Returns the configured delay (in minutes) between intro and main auto-sends.</summary>
    Task<int> GetIntroToMainDelayMinutesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the intro→main delay in minutes. Clamped to
    /// <see cref="MinIntroToMainDelayMinutes"/>..<see cref="MaxIntroToMainDelayMinutes"/>.
    /// </summary>
    Task SetIntroToMainDelayMinutesAsync(int minutes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve the configured delay and apply ±20% jitter for one pair of sends. Used by the
    /// background worker so consecutive auto-sends aren't anchored to a fixed cadence.
    /// </summary>
    Task<TimeSpan> GetIntroToMainDelayWithJitterAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the preferred sending time (local wall-clock) in CSV/WhatsApp auto-send mode, or
    /// <c>null</c> when no preferred time is configured (send immediately).
    /// </summary>
    Task<TimeOnly?> GetPreferredSendTimeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the preferred sending time. Pass <c>null</c> to disable scheduling (send immediately).
    /// </summary>
    Task SetPreferredSendTimeAsync(TimeOnly? preferredSendTime, CancellationToken cancellationToken = default);
}
