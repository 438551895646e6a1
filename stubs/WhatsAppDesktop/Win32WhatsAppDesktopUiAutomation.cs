// Stand-in for WhatsApp Desktop, the Windows app that the real Win32WhatsAppDesktopUiAutomation
// drives through its window (Win32 focus and key presses, MSAA texts). Neither exists here. This
// plays a WhatsApp Desktop that is open and logged in: it keeps a contact book and writes what it
// was asked to do (focus, Enter = a message sent, contacts added) to a log file in the temp folder.
// The whatsapp:// link opened through IProcessLauncher does not reach it, so it cannot know the
// text of a message, only that Enter was pressed. While a file named like the log with the
// extension .logged-out exists beside it, it plays a logged-out WhatsApp that shows its QR code.
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Contacts are read back from the log, so a number added once stays saved across runs as in
/// WhatsApp; the contact probe shows the texts WhatsApp shows and runs the program's own classifier.
/// </summary>
public sealed class Win32WhatsAppDesktopUiAutomation : IWhatsAppDesktopUiAutomation
{
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "flowdesk-whatsapp-desktop.log");

    private static readonly string LoggedOutPath = Path.ChangeExtension(LogPath, ".logged-out");

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _contacts = new(StringComparer.Ordinal);
    private string? _openChatPhone;

    public Win32WhatsAppDesktopUiAutomation()
    {
        if (!File.Exists(LogPath))
            return;

        foreach (var fields in File.ReadAllLines(LogPath).Select(line => line.Split('\t')))
        {
            if (fields.Length == 4 && fields[1] == "contact")
                _contacts[fields[2]] = fields[3];
        }
    }

    /// <summary>A new chat was just opened by a link this stand-in never sees.</summary>
    public Task FocusReadyWindowAsync(IReadOnlyList<string> processNames, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        lock (_gate)
            _openChatPhone = null;
        Write("focus", string.Join(",", processNames));
        return Task.CompletedTask;
    }

    public Task PressEnterToSendAsync(IReadOnlyList<string> processNames, CancellationToken cancellationToken = default)
    {
        Write("sent", "message from the last opened chat link");
        return Task.CompletedTask;
    }

    public bool TryProbeLoggedIn(IReadOnlyList<string> processNames) => !File.Exists(LoggedOutPath);

    /// <summary>The only screen that blocks a send here is the QR code of a logged-out WhatsApp.</summary>
    public WhatsAppUiIssue? DetectBlockingUi(IReadOnlyList<string> processNames, IReadOnlyList<string> invalidRecipientPhrases) =>
        File.Exists(LoggedOutPath) ? new WhatsAppUiIssue(WhatsAppSendFailureKind.SessionRequired, "WhatsApp shows the QR code to link a device.") : null;

    public WhatsAppContactProbeResult ProbeOpenChatContact(
        IReadOnlyList<string> processNames,
        string phoneDigits,
        IReadOnlyList<string> unsavedContactPhrases,
        IReadOnlyList<string> savedContactPhrases)
    {
        string[] header, all;
        lock (_gate)
        {
            _openChatPhone = WhatsAppDeepLink.NormalizePhone(phoneDigits);
            header = _contacts.TryGetValue(_openChatPhone, out var name) ? [name] : ["+" + _openChatPhone];
            all = [.. header, name is null ? "Add to contacts" : "Contact info", "Type a message"];
        }

        return WhatsAppContactClassifier.Classify(phoneDigits, header, all, unsavedContactPhrases, savedContactPhrases);
    }

    public Task<bool> TryAddContactAsync(
        IReadOnlyList<string> processNames,
        string displayName,
        int clickXFromRight,
        int clickYFromTop,
        TimeSpan settle,
        CancellationToken cancellationToken = default)
    {
        string? phone;
        lock (_gate)
        {
            phone = _openChatPhone;
            if (phone is not null)
                _contacts[phone] = displayName;
        }

        if (phone is null)
            return Task.FromResult(false);

        Write("contact", $"{phone}\t{displayName}");
        return Task.FromResult(true);
    }

    private void Write(string action, string detail)
    {
        lock (_gate)
            File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:o}\t{action}\t{detail}{Environment.NewLine}");
    }
}
