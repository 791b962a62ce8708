/*
 * Carries a platform admin's login fields, and hides the password whenever the record is turned
 * into text.
 */
using System.Text;

namespace Dratelin.Contracts.Identity;

/// <summary>
/// Platform admin login request contract.
/// </summary>
public sealed record PlatformAdminLoginRequest(
    string Email,
    string Password,
    string? PhoneNumber = null,
    string? CountryCode = null)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Email = ");
        builder.Append(Email);
        // The record's ToString calls this method, so it writes a fixed mask instead of the value
        // and the printed output never contains the password.
        builder.Append(", Password = ***");
        builder.Append(", PhoneNumber = ");
        builder.Append(PhoneNumber);
        builder.Append(", CountryCode = ");
        builder.Append(CountryCode);
        return true;
    }
}
