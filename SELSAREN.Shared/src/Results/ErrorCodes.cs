/*
 * Lower-case string error codes, grouped by area from general and organization through licensing,
 * versions and updates to WhatsApp. Most values spell their constant name in snake case, but
 * Validation maps to validation_error and the WhatsApp codes write whatsapp as one word.
 */
namespace SELSAREN.Shared.Results;

public static class ErrorCodes
{
    /// <summary>
    /// General codes tied to no single area; Validation's value has an _error suffix that its name
    /// lacks.
    /// </summary>
    public const string Validation = "validation_error";
    public const string UnexpectedError = "unexpected_error";

    public const string OrganizationSlugAlreadyExists = "organization_slug_already_exists";
    public const string OrganizationNotFound = "organization_not_found";
    public const string OrganizationModuleTypeAlreadyAssigned = "organization_module_type_already_assigned";

    public const string UserEmailAlreadyExists = "user_email_already_exists";
    public const string UserNotFound = "user_not_found";

    /// <summary>
    /// Codes for sign-in, refresh tokens and access checks.
    /// </summary>
    public const string InvalidCredentials = "invalid_credentials";
    public const string UserInactive = "user_inactive";
    public const string InvalidRefreshToken = "invalid_refresh_token";
    public const string RefreshTokenExpired = "refresh_token_expired";
    public const string AuthenticationRequired = "authentication_required";
    public const string Forbidden = "forbidden";

    /// <summary>
    /// Codes for email verification, account lockout and verification tokens.
    /// </summary>
    public const string EmailNotVerified = "email_not_verified";
    public const string UserLocked = "user_locked";
    public const string InvalidEmailVerificationToken = "invalid_email_verification_token";
    public const string EmailVerificationTokenExpired = "email_verification_token_expired";

    /// <summary>
    /// Codes for reset tokens and for password changes.
    /// </summary>
    public const string InvalidPasswordResetToken = "invalid_password_reset_token";
    public const string PasswordResetTokenExpired = "password_reset_token_expired";
    public const string CurrentPasswordInvalid = "current_password_invalid";
    public const string PasswordReuseNotAllowed = "password_reuse_not_allowed";

    /// <summary>
    /// Codes for license plans, keys, status and seats, with OrganizationMismatch among them.
    /// </summary>
    public const string LicensePlanNotFound = "license_plan_not_found";
    public const string InvalidLicenseKey = "invalid_license_key";
    public const string LicenseExpired = "license_expired";
    public const string LicenseRevoked = "license_revoked";
    public const string LicenseNotFound = "license_not_found";
    public const string LicenseAlreadyExists = "license_already_exists";
    public const string OrganizationMismatch = "organization_mismatch";
    public const string SeatLimitReached = "seat_limit_reached";

    public const string DeviceNotFound = "device_not_found";
    public const string DeviceRevoked = "device_revoked";

    /// <summary>
    /// Codes for application versions, including version format and published-version lookups.
    /// </summary>
    public const string ApplicationVersionNotFound = "application_version_not_found";
    public const string ApplicationVersionAlreadyExists = "application_version_already_exists";
    public const string InvalidVersionFormat = "invalid_version_format";
    public const string NoPublishedVersion = "no_published_version";

    /// <summary>
    /// Codes for update packages and their paths.
    /// </summary>
    public const string UpdatePackageNotFound = "update_package_not_found";
    public const string InvalidPackagePath = "invalid_package_path";

    public const string ReminderProfileNotFound = "reminder_profile_not_found";

    public const string TemplateNotFound = "template_not_found";
    public const string FilingTypeNotFound = "filing_type_not_found";

    public const string SystemCatalogImmutable = "system_catalog_immutable";

    /// <summary>
    /// WhatsApp codes; each value starts with the whatsapp prefix.
    /// </summary>
    public const string WhatsAppGraphFailed = "whatsapp_graph_failed";
    public const string WhatsAppPinMismatch = "whatsapp_pin_mismatch";
    public const string WhatsAppNotConfigured = "whatsapp_not_configured";
    public const string WhatsAppConnectionNotFound = "whatsapp_connection_not_found";
}
