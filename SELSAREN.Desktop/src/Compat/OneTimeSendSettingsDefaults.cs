namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// The constants IOneTimeSendSettingsService declared in itself; .NET Framework allows no static
/// members in an interface, so they stand here under the interface's name.
/// </summary>
public static class OneTimeSendSettingsDefaults
{
    extension(IOneTimeSendSettingsService)
    {
        /// <summary>Default state of the auto-send intro greeting (U1).</summary>
        public static bool DefaultIntroMessageEnabled => true;

        /// <summary>Default jittered delay (5min ±20%) between auto-send greeting (U1) and main message (U2).</summary>
        public static int DefaultIntroToMainDelayMinutes => 5;

        /// <summary>Lower bound (inclusive) enforced when persisting a custom delay.</summary>
        public static int MinIntroToMainDelayMinutes => 1;

        /// <summary>Upper bound (inclusive) enforced when persisting a custom delay.</summary>
        public static int MaxIntroToMainDelayMinutes => 60;
    }
}
