namespace Dratelin.Contracts.Commissions;

/// <summary>
/// Vykonanie vyplatenia supupneho pripisu abstrahovane od transport vrstvy.
/// </summary>
/// <param name="OperationId">Idempotencny GUID operacie.</param>
/// <param name="EmployeeId">Zamestnanec ktoremu patria pripisy.</param>
/// <param name="CashBoxId">Pokladna z ktorej vyplata plynie.</param>
/// <param name="AccrualIds">Pripisy ktore sa maju vyplatit.</param>
/// <param name="NotesAr">Volitelna poznamka v arabcine.</param>
public sealed record ExecuteCommissionPayoutRequest(
    Guid OperationId,
    Guid EmployeeId,
    Guid CashBoxId,
    Guid[] AccrualIds,
    string? NotesAr);

/// <summary>
/// One paid accrual within a payout. Amounts are whole minor currency units, so 12.50 in a
/// two-decimal currency is 1250. SourceDocumentNumber may be null.
/// </summary>
public sealed record CommissionPayoutLineContract(
    Guid AccrualId,
    string AccrualNumber,
    string? SourceDocumentNumber,
    long AllocatedAmountMinor,
    string RateDescriptionAr);

/// <summary>
/// Stored payout record. TotalAmountMinor uses the same minor units as the line amounts.
/// CashShiftId may be null even though ShiftNumber is always a string. DocumentSnapshotId defaults
/// to null, so callers may omit it.
/// </summary>
public sealed record CommissionPayoutContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string PayoutNumber,
    Guid EmployeeId,
    string EmployeeDisplayName,
    Guid CashBoxId,
    string CashBoxDisplayName,
    Guid? CashShiftId,
    string ShiftNumber,
    Guid DisbursementVoucherId,
    string VoucherNumber,
    long TotalAmountMinor,
    int AllocatedItemsCount,
    DateTimeOffset PaidAtUtc,
    Guid PaidByUserId,
    string? NotesAr,
    IReadOnlyList<CommissionPayoutLineContract> Lines,
    long Version,
    Guid? DocumentSnapshotId = null);
