using System;

namespace Dratelin.Contracts.Finance;

/// <summary>عقد يعكس ملخّص وردية صندوق نقدي لعرضها في الواجهة.</summary>
public sealed record CashShiftSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid CashBoxId,
    string CashBoxCode,
    string CashBoxDisplayName,
    string ShiftNumber,
    Guid CashierUserId,
    string CashierDisplayName,
    long OpeningBalanceMinor,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    Guid? ClosedByUserId,
    string StatusCode,
    string StatusLabelAr,
    long? ExpectedCashMinor,
    long? ActualCashMinor,
    long? DifferenceMinor,
    bool HasDiscrepancy,
    Guid? DeltaApprovedByUserId,
    string? DeltaApprovalReasonAr,
    string? ClosingNotesAr,
    long Version);

/// <summary>عقد يعكس بند عدّة نقدية منفصل عن الورديات.</summary>
public sealed record CashCountItemContract(
    Guid Id,
    Guid? CashShiftId,
    Guid CashBoxId,
    string CountNumber,
    string CountKindCode,
    string CountKindLabelAr,
    long TotalCountedMinor,
    Guid CountedByUserId,
    DateTimeOffset CountedAtUtc,
    string DenominationsJson,
    string? NotesAr);
