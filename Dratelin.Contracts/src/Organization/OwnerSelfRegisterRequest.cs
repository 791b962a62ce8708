namespace Dratelin.Contracts.Organization;

/// <summary>
/// Represents the OwnerSelfRegisterRequest.
/// </summary>
public sealed record OwnerSelfRegisterRequest(
    string Email,
    string DisplayName,
    string Password,
    string PhoneNumber,
    string BusinessDisplayName,
    bool AcceptLegalConsent,
    string AcceptedTermsVersion = "2026.1",
    string AcceptedPrivacyVersion = "2026.1");
