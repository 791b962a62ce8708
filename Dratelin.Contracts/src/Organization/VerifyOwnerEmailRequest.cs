namespace Dratelin.Contracts.Organization;

/// <summary>
/// Represents the VerifyOwnerEmailRequest.
/// </summary>
public sealed record VerifyOwnerEmailRequest(string VerificationToken);
