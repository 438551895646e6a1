/*
 * Decides whether a send exception means the recipient is not on WhatsApp or that the WhatsApp
 * session needs attention. A WhatsAppSendException with the matching Kind decides the answer
 * directly. Otherwise the message text is searched case-insensitively for known fragments, which
 * also covers a typed exception whose Kind does not match.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>
/// Maps send exceptions to failure categories.
/// </summary>
public static class WhatsAppSendFailureClassifier
{
    public static bool IsRecipientNotOnWhatsApp(Exception exception)
    {
        if (exception is WhatsAppSendException typed &&
            typed.Kind == WhatsAppSendFailureKind.RecipientNotOnWhatsApp)
        {
            return true;
        }

        return ContainsAny(
            exception.Message,
            "Number is not on WhatsApp",
            "not on WhatsApp",
            "Phone number shared via url is invalid");
    }

    public static bool IsSessionFailure(Exception exception)
    {
        if (exception is WhatsAppSendException typed &&
            typed.Kind == WhatsAppSendFailureKind.SessionRequired)
        {
            return true;
        }

        // "login" is a broad fragment, so any message that mentions login counts as a session
        // failure. A single exception can satisfy both checks, so the order in which callers test
        // them matters.
        return ContainsAny(
            exception.Message,
            "did not become ready",
            "Could not locate WhatsApp",
            "not logged in",
            "login");
    }

    /// <summary>
    /// Returns false for a null message and stops at the first fragment that matches.
    /// </summary>
    private static bool ContainsAny(string? message, params string[] fragments)
    {
        foreach (var fragment in fragments)
        {
            if (message?.Contains(fragment, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }
        }

        return false;
    }
}

public sealed class WhatsAppSendException : InvalidOperationException
{
    public WhatsAppSendException(WhatsAppSendFailureKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    public WhatsAppSendFailureKind Kind { get; }
}

public sealed record WhatsAppUiIssue(WhatsAppSendFailureKind Kind, string Message);
