/*
 * Immutable response records for organization data: a versioned order, and a tenant quota overview
 * that nests one usage item per resource kind.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// Generated record equality compares every positional field, but the list member uses its own
/// Equals rather than comparing elements.
/// </summary>
public sealed record VersionedOrderResponse(
    Guid OrderId,
    Guid TenantId,
    Guid BranchId,
    Guid? DepartmentId,
    string OrderNumber,
    string? CustomerName,
    string? CustomerPhone,
    string? ProblemDescription,
    string? DeviceSerial,
    string WorkflowStatusCode,
    Guid AppliedConfigVersionId,
    int AppliedConfigVersionNumber,
    string TemplateModeSnapshot,
    IReadOnlyList<string> MandatoryIntakeFieldsSnapshot,
    decimal OptionalPrintTaxPercentSnapshot,
    Guid? AssignedEmployeeId,
    Guid? AssignedTechnicianUserId,
    long QuotedPriceMinor,
    string ReconciliationStatus,
    string? ReconciliationNoteAr,
    long Version,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// One resource kind's limit and reservation; SourcePlanCode may be null.
/// </summary>
public sealed record QuotaUsageItemResponse(
    string ResourceKind,
    long MaxAllowed,
    long CurrentReserved,
    long Remaining,
    string? SourcePlanCode);

/// <summary>
/// TrialEndsAtUtc is nullable, and IsTrialActive is stored as a separate field.
/// </summary>
public sealed record CenterQuotaOverviewResponse(
    Guid TenantId,
    string BootstrapPlanCode,
    DateTimeOffset? TrialEndsAtUtc,
    bool IsTrialActive,
    IReadOnlyList<QuotaUsageItemResponse> Quotas);
