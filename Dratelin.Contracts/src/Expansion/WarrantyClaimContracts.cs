namespace Dratelin.Contracts.Expansion;

/// <summary>
/// Records a returning (claimed) device for a device that was already repaired and
/// delivered, with the employee&apos;s first-pass assessment of whether it appears to be
/// the same defect.
/// </summary>
public sealed record RegisterWarrantyClaimRequest(
    Guid OriginalRepairOrderId,
    string ReportedDefectSummaryAr,
    string DefectCategoryAr,
    bool IsSameDefect,
    bool HasCustomerDamageOrMisuse);

/// <summary>
/// The authority decision on a registered warrantable claim.
/// </summary>
public sealed record DecideWarrantyClaimRequest(
    string DecisionStatus,
    string CostLiabilityKind,
    string ReasonAr,
    bool CreateFollowUpOrder);

/// <summary>
/// Reports a claim after registration and, once decided, the decision. The decider, decision time,
/// reason and follow-up order are nullable, so they may be absent, for example before a supervisor
/// decides or when no follow-up order was created. Eligibility, decision and liability are plain
/// strings, not enums.
/// </summary>
public sealed record WarrantyClaimResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string ClaimNumber,
    Guid OriginalRepairOrderId,
    DateTimeOffset OriginalDeliveredAtUtc,
    Guid CustomerId,
    Guid DeviceId,
    string ReportedDefectSummaryAr,
    string DefectCategoryAr,
    bool IsWithinWarrantyWindow,
    bool IsSameDefect,
    string EligibilityStatus,
    string DecisionStatus,
    string CostLiabilityKind,
    Guid? DecidedByUserId,
    DateTimeOffset? DecidedAtUtc,
    string? DecisionReasonAr,
    Guid? FollowUpRepairOrderId,
    DateTimeOffset CreatedAtUtc);
