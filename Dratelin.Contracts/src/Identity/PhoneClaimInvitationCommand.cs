namespace Dratelin.Contracts.Identity;

/// <summary>Maker issues a phone-scoped invitation (explicit branch target).</summary>
/// <param name="Channel">Delivery hint.</param>
public sealed record IssuePhoneInvitationRequest(
    Guid OperationId,
    string TargetPhoneNumber,
    string CountryCode,
    Guid? BranchId,
    string InvitedRoleCode,
    string Channel = "sms",
    int ExpiresInHours = 48);

/// <summary>Target redeems invitation once via OTP bound to the invitation phone.</summary>
public sealed record RedeemPhoneInvitationRequest(
    Guid OperationId,
    string ChallengeToken,
    string OtpCode,
    string DisplayName);

/// <summary>Proves possession of invitation phone claim via OTP for the current bearer session (step-up).</summary>
public sealed record ReauthenticateSessionByPhoneOtpRequest(
    string ChallengeToken,
    string OtpCode);
