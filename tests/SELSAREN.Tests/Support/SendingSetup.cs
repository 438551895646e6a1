using SELSAREN.Desktop.Services.Auth;
using SELSAREN.Desktop.Services.Catalog;
using SELSAREN.Desktop.Services.WhatsApp;

namespace SELSAREN.Tests.Support;

/// <summary>
/// What the sending jobs need before they can run: WhatsApp Desktop pacing shrunk to nothing
/// through the environment (set before the host is built, put back after), and a host signed in
/// with its catalog synced and the Cloud API connected and onboarded, as the wizard leaves it.
/// </summary>
internal static class SendingSetup
{
    public static IDisposable FastSending(int messagesPerHour = 100)
    {
        (string Name, string Value)[] settings =
        [
            ("WhatsAppDesktop__MinSecondsBetweenMessages", "0"), ("WhatsAppDesktop__MaxSecondsBetweenMessages", "0"),
            ("WhatsAppDesktop__MinReviewDelayMs", "0"), ("WhatsAppDesktop__MaxReviewDelayMs", "0"),
            ("WhatsAppDesktop__ReviewJitterMs", "0"), ("WhatsAppDesktop__MaxPostSendSettleMs", "0"),
            ("WhatsAppDesktop__MinPostSendSettleMs", "0"), ("WhatsAppDesktop__RecipientValidationTimeoutSeconds", "0"),
            ("WhatsAppDesktop__QuietHoursStart", "00:00:00"), ("WhatsAppDesktop__QuietHoursEnd", "00:00:00"),
            ("WhatsAppDesktop__MaxMessagesPerHour", messagesPerHour.ToString()), ("CommunicationQueue__BatchSize", "100"),
        ];
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        return new Restore(settings.Select(setting => setting.Name));
    }

    public static async Task SignInConnectedAsync(this DesktopHost host)
    {
        var login = await host.Get<IAuthenticationService>().LoginAsync("agent@flowdesk.test", "Passw0rd!");
        await host.Get<ISessionService>().ApplyAuthenticationAsync(login.Value, "agent@flowdesk.test");
        Assert.True((await host.Get<ICatalogSyncService>().SyncAsync()).IsSuccess);
        var connection = host.Get<IWhatsAppConnectionService>();
        connection.SaveAccessToken("stub-graph-token");
        await connection.SaveIdsAsync("200000000000001", "100000000000001");
        await host.Get<IWhatsAppApiOnboardingService>().CompleteAsync();
    }

    /// <summary>Numbers no earlier run added to the stand-in's contact book, so intros go out.</summary>
    public static string NewMobile() => "9197" + new Random().Next(10_000_000, 99_999_999);

    private sealed class Restore(IEnumerable<string> names) : IDisposable
    {
        public void Dispose()
        {
            foreach (var name in names)
                Environment.SetEnvironmentVariable(name, null);
        }
    }
}
