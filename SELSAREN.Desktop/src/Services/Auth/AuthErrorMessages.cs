/*
 * Turns an Error's code into text to show the user.
 */
using SELSAREN.Shared.Results;

namespace SELSAREN.Desktop.Services.Auth;

public static class AuthErrorMessages
{
    /// <summary>
    /// Codes are compared exactly and case-sensitively. The three session codes share one
    /// sign-in-again message. For "validation_error" and any unlisted code, the server's own
    /// Message is shown unless it is blank, in which case a generic sentence is used.
    /// </summary>
    public static string Resolve(Error error)
    {
        return error.Code switch
        {
            "invalid_credentials" => "Invalid email or password.",
            "email_not_verified" => "Your email address is not verified.",
            "user_locked" => "This account is temporarily locked.",
            "user_inactive" => "This account is inactive.",
            "authentication_required" => "Your session has expired. Please sign in again.",
            "invalid_refresh_token" => "Your session has expired. Please sign in again.",
            "refresh_token_expired" => "Your session has expired. Please sign in again.",
            "invalid_license_key" => "The license key is invalid.",
            "organization_mismatch" => "This license does not belong to your organization.",
            "license_expired" => "The license has expired.",
            "license_revoked" => "The license has been revoked.",
            "license_not_found" => "No active license was found.",
            "seat_limit_reached" => "All device seats for this license are in use.",
            "device_revoked" => "This device has been revoked.",
            "device_not_found" => "This device is not registered.",
            "invalid_email_verification_token" => "The verification token is invalid.",
            "email_verification_token_expired" => "The verification token has expired.",
            "invalid_password_reset_token" => "The password reset token is invalid.",
            "password_reset_token_expired" => "The password reset token has expired.",
            "validation_error" => string.IsNullOrWhiteSpace(error.Message) ? "Please check your input and try again." : error.Message,
            _ => string.IsNullOrWhiteSpace(error.Message) ? "The request could not be completed." : error.Message
        };
    }
}
