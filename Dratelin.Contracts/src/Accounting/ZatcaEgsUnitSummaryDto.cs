/*
 * Immutable positional record summarising one EGS unit's onboarding state and invoice counters.
 */
namespace Dratelin.Contracts.Accounting;

/// <summary>
/// BranchId and OnboardedAtUtc are nullable and may be absent; statuses are plain strings.
/// </summary>
public sealed record ZatcaEgsUnitSummaryDto(
    Guid EgsUnitId,
    Guid? BranchId,
    string CommonName,
    string EgsSerialNumber,
    string EnvironmentMode,
    string OnboardingStatus,
    string OnboardingStatusAr,
    int ComplianceChecksPassedCount,
    long CurrentIcv,
    string LastInvoiceHashPreview,
    DateTimeOffset? OnboardedAtUtc);
