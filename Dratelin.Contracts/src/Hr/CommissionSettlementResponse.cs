namespace Dratelin.Contracts.Hr;

/// <summary>Read model for commission accrual settlement state.</summary>
public sealed record CommissionSettlementResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid RepairOrderId,
    string RepairOrderNumber,
    Guid CommissionAccrualId,
    Guid TechnicianId,
    long TotalOrderAmountMinor,
    long EligibleCommissionMinor,
    long TotalCollectedAmountMinor,
    decimal CollectionRatio,
    long CumulativeAccruedMinor,
    long DeltaAmountMinor,
    string Stage,
    DateTimeOffset CreatedAtUtc);
