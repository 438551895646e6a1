/*
 * Dotted, lower-case string codes naming notification templates: identity emails, then lic and ca
 * reminders.
 */
namespace SELSAREN.Shared.Contracts.Notifications;

public static class TemplateCodes
{
    public const string IdentityEmailVerify = "identity.email.verify";
    public const string IdentityEmailPasswordReset = "identity.email.password_reset";

    public const string LicPremiumReminder = "lic.premium.reminder";
    public const string CaDocumentReminder = "ca.document.reminder";

    /// <summary>
    /// The roc, tds and itr variants insert one segment after ca and before document.reminder.
    /// </summary>
    public const string CaRocDocumentReminder = "ca.roc.document.reminder";
    public const string CaTdsDocumentReminder = "ca.tds.document.reminder";
    public const string CaItrDocumentReminder = "ca.itr.document.reminder";
}
