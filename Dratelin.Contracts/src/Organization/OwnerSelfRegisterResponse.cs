namespace Dratelin.Contracts.Organization;

/// <summary>
/// Represents the OwnerSelfRegisterResponse.
/// </summary>
public sealed record OwnerSelfRegisterResponse(
    Guid UserId,
    string Email,
    string ResumptionKey,
    string CurrentStep,
    bool EmailVerificationSent);
