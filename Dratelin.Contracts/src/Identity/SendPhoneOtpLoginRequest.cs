/*
 * Phone login code request where only the number is required; country defaults to EG, channel to
 * sms, and tenant and branch to none.
 */
namespace Dratelin.Contracts.Identity;

public sealed record SendPhoneOtpLoginRequest(
    string PhoneNumber,
    string CountryCode = "EG",
    string Channel = "sms",
    Guid? PreferredTenantId = null,
    Guid? PreferredBranchId = null);
