namespace Dratelin.Contracts.Organization;

/// <summary>
/// Represents the VerifyOwnerEmailResponse.
/// </summary>
public sealed record VerifyOwnerEmailResponse(
    Guid UserId,
    string ResumptionKey,
    string CurrentStep,
    string CsrfToken,
    DateTimeOffset ExpiresAtUtc);
