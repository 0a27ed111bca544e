/*
 * Reports the result of a license check: Valid carries the owner, and Invalid carries a message
 * with a default text.
 */
namespace TwitchBotApp.Models;

public sealed record LicenseValidationResult(bool Success, string Message = null, string Owner = null)
{
    public static LicenseValidationResult Valid(string owner) => new(true, null, owner);

    public static LicenseValidationResult Invalid(string message) => new(false, message ?? "License validation failed.");
}
