namespace Dratelin.Contracts.Organization;

/// <summary>
/// Handoff details for a directly onboarded member. Surfaces the current raw
/// invite token, activation URL and temporary passcode so a caller who lost the
/// original handoff payload can still re-render the share UI.
/// </summary>
public sealed record DirectOnboardingHandoffResponse(
    Guid UserId,
    Guid? MembershipId,
    string FullName,
    string PhoneE164,
    string PhoneDisplay,
    string CountryCode,
    string RoleCode,
    string RoleDisplayNameAr,
    string? BranchNameAr,
    string ShortInviteToken,
    string ActivationUrl,
    string TemporaryPasscode,
    string? ShareMessageAr,
    string? WhatsAppShareUrl,
    string? QrDataUrl,
    DateTimeOffset ExpiresAtUtc,
    bool IsPlatformOperator = false);
