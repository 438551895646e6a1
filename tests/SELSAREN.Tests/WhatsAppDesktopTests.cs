/*
 * Exercises the WhatsApp Desktop send path without the real app: the chat deep link, the pacing
 * service that decides when the next send may go, the session gate that holds sends until the app
 * is logged in, and the classifier that sorts send failures. Pacing runs on fixed UTC instants in
 * the UTC zone, so quiet hours and day boundaries fall on the times written in the cases. The gate
 * runs against a stub that always reports logged out and throws for every other UI action, so the
 * test fails loudly if the gate tries to drive the window.
 */
using System.ComponentModel;
using Microsoft.Extensions.Options;
using SELSAREN.Desktop.Configuration;
using SELSAREN.Desktop.Services.Communication;
using SELSAREN.Desktop.Services.Communication.WhatsApp;

namespace SELSAREN.Tests;

/// <summary>
/// The rules WhatsApp Desktop sending rests on: the number in the chat link, the pace and quiet
/// hours, the pause until Ready, and which failures end a job or pause the queue.
/// </summary>
public sealed class WhatsAppDesktopTests
{
    /// <summary>
    /// Everything but digits is stripped from the phone, and the text is percent-encoded, space as
    /// %20 and &amp; as %26; null text leaves out the text parameter, and a null phone leaves phone
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("+91 98765-43210", "Hi & bye", "whatsapp://send?phone=919876543210&text=Hi%20%26%20bye")]
    [InlineData("(040) 722.123", null, "whatsapp://send?phone=040722123")]
    [InlineData(null, null, "whatsapp://send?phone=")]
    public void Chat_link_carries_the_bare_digits_and_the_escaped_text(string? phone, string? text, string expected) =>
        Assert.Equal(expected, WhatsAppDeepLink.Build("whatsapp://send", phone!, text));

    /// <summary>
    /// The first two cases put the end of quiet hours at 08:00, both after 22:30 and before 07:15;
    /// the last needs 150 noon sends to hit a daily limit even though the hourly cap is 1000.
    /// </summary>
    [Theory]
    [InlineData("2025-03-10T22:30:00Z", 0, 25, "2025-03-11T08:00:00Z")] // evening quiet hours: next morning
    [InlineData("2025-03-10T07:15:00Z", 0, 25, "2025-03-10T08:00:00Z")] // early morning: same morning
    [InlineData("2025-03-10T12:00:10Z", 0, 25, "2025-03-10T12:00:10Z")] // daytime, nothing sent: now
    [InlineData("2025-03-10T12:00:10Z", 1, 25, "2025-03-10T12:00:45Z")] // 45 s gap after a send
    [InlineData("2025-03-10T12:00:10Z", 25, 25, "2025-03-10T13:00:00Z")] // hourly cap: an hour after the oldest
    [InlineData("2025-03-10T12:00:10Z", 150, 1000, "2025-03-11T00:00:00Z")] // daily cap: next local day
    public void Pacing_holds_sends_for_quiet_hours_gaps_and_caps(string now, int sentAtNoon, int perHour, string expected)
    {
        // With the minimum and maximum gap both 45, the random gap has one outcome, so one send at
        // 12:00:00 makes 12:00:45 the next slot.
        var options = Options.Create(new WhatsAppDesktopOptions
        {
            MinSecondsBetweenMessages = 45,
            MaxSecondsBetweenMessages = 45,
            MaxMessagesPerHour = perHour,
        });
        // The UTC zone makes the local day and quiet hours line up with the UTC strings in the
        // cases.
        var pacing = new WhatsAppSendPacingService(options, new HumanTimingCalculator(options, new SharedHumanRandom()), TimeZoneInfo.Utc);
        // Every recorded send is at 12:00:00, so it is both the oldest and the latest; with 25
        // sends and a cap of 25, the next slot is 13:00:00.
        for (var i = 0; i < sentAtNoon; i++)
            pacing.RecordSuccessfulSend(DateTimeOffset.Parse("2025-03-10T12:00:00Z"));

        var slot = pacing.TryAcquireSendSlot(DateTimeOffset.Parse(now));

        Assert.Equal(DateTimeOffset.Parse(expected), slot.NextAllowedTime);
        // A send is allowed only when the next allowed time is the asked-for time itself.
        Assert.Equal(now == expected, slot.Allowed);
    }

    [Fact]
    public void A_paused_session_stays_paused_on_Ready_while_WhatsApp_is_logged_out()
    {
        var gate = new WhatsAppDesktopSessionGate(new LoggedOutWhatsApp(), Options.Create(new WhatsAppDesktopOptions()));
        var changed = new List<string?>();
        // Records every change in order, so the test can check that each property is raised once
        // and nothing extra is.
        gate.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        gate.PauseForLogin(WhatsAppReadinessGuidance.SessionPauseMessage);

        // While paused, a send check refuses without clearing the pause and raises no further
        // change.
        Assert.False(gate.EnsureReadyToSend());
        Assert.Equal(WhatsAppReadinessGuidance.SessionPauseMessage, gate.PauseMessage);
        Assert.Equal(new[] { nameof(gate.IsPaused), nameof(gate.PauseMessage) }, changed);
        // Ready re-checks login through the stub, which says logged out, so the signal is refused
        // and the pause stays.
        Assert.False(gate.SignalReady());
        Assert.False(gate.EnsureReadyToSend());
        Assert.True(gate.IsPaused);
    }

    /// <summary>
    /// Plain provider errors are judged by their text, typed ones by their kind; "Database is
    /// locked" is neither final for the number nor a session failure.
    /// </summary>
    [Theory]
    [InlineData("Number is not on WhatsApp", null, true, false)]
    [InlineData("Phone number shared via url is invalid", null, true, false)]
    [InlineData("WhatsApp Desktop did not become ready within 15 seconds.", null, false, true)]
    [InlineData("Could not locate WhatsApp Desktop to open the chat link.", null, false, true)]
    [InlineData("QR code shown", WhatsAppSendFailureKind.SessionRequired, false, true)]
    [InlineData("Invite to WhatsApp", WhatsAppSendFailureKind.RecipientNotOnWhatsApp, true, false)]
    [InlineData("Database is locked", null, false, false)]
    public void Send_failures_are_final_for_the_number_or_pause_the_session(
        string message, WhatsAppSendFailureKind? kind, bool recipientFinal, bool sessionFailure)
    {
        // With no kind, the failure is a plain ProviderException, so only the message text can
        // decide.
        Exception failure = kind is { } k ? new WhatsAppSendException(k, message) : new ProviderException(message);

        Assert.Equal(recipientFinal, WhatsAppSendFailureClassifier.IsRecipientNotOnWhatsApp(failure));
        Assert.Equal(sessionFailure, WhatsAppSendFailureClassifier.IsSessionFailure(failure));
    }

    /// <summary>
    /// Always logged out; any other UI call throws, so only the login probe may be reached.
    /// </summary>
    private sealed class LoggedOutWhatsApp : IWhatsAppDesktopUiAutomation
    {
        public bool TryProbeLoggedIn(IReadOnlyList<string> processNames) => false;

        public Task FocusReadyWindowAsync(IReadOnlyList<string> processNames, TimeSpan timeout, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task PressEnterToSendAsync(IReadOnlyList<string> processNames, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public WhatsAppUiIssue DetectBlockingUi(IReadOnlyList<string> processNames, IReadOnlyList<string> invalidRecipientPhrases) =>
            throw new NotSupportedException();

        public WhatsAppContactProbeResult ProbeOpenChatContact(IReadOnlyList<string> processNames, string phoneDigits, IReadOnlyList<string> unsavedContactPhrases, IReadOnlyList<string> savedContactPhrases) =>
            throw new NotSupportedException();

        public Task<bool> TryAddContactAsync(IReadOnlyList<string> processNames, string displayName, int clickXFromRight, int clickYFromTop, TimeSpan settle, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
