/*
 * Defines an immutable positional record holding an onboarding journey's state: owner and step,
 * business and branch details, regional and currency settings, feature flags and consent versions.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// As a record, instances compare by value across every parameter; the nullable IDs and
/// CompletedAtUtc can be absent, and CsrfToken defaults to null so callers may omit it.
/// </summary>
public sealed record OnboardingJourneyStateResponse(
    Guid JourneyId,
    Guid OwnerUserId,
    string ResumptionKey,
    string CurrentStep,
    string? BusinessDisplayName,
    string? InitialBranchName,
    string? InitialBranchCode,
    string? PhoneNumber,
    string ActivityMode,
    string TeamMode,
    string TemplateMode,
    string CountryCode,
    string CurrencyCode,
    int MinorUnitScale,
    string TimeZoneId,
    decimal OptionalPrintTaxPercent,
    bool InventoryEnabled,
    bool ShiftsEnabled,
    bool ApprovalsEnabled,
    bool DepartmentsEnabled,
    string AcceptedTermsVersion,
    string AcceptedPrivacyVersion,
    DateTimeOffset ConsentedAtUtc,
    Guid? TenantId,
    Guid? PrimaryBranchId,
    Guid? DefaultCashBoxId,
    Guid? BootstrapGrantId,
    Guid? InitialConfigVersionId,
    DateTimeOffset? CompletedAtUtc,
    string? CsrfToken = null);
