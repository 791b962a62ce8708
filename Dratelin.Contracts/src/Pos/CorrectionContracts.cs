/*
 * Immutable Pos correction records: a creation request, and a recorded correction with its
 * amounts.
 */
using System;

namespace Dratelin.Contracts.Pos;

/// <summary>
/// The last three parameters default to null and may be omitted; OperationId is nullable but must
/// still be passed.
/// </summary>
public sealed record CreatePosCorrectionApiRequest(
    Guid? OperationId,
    string CorrectionKindCode,
    string ReasonAr,
    Guid? CashBoxId = null,
    string? AmendedNotesAr = null,
    Guid? ApproverUserId = null);

/// <summary>
/// The Minor amounts are whole long integers, not decimals.
/// </summary>
public sealed record PosCorrectionContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid OriginalSaleId,
    string CorrectionNumber,
    string CorrectionKindCode,
    long ReversedGrandTotalMinor,
    long ReceivableCancelledMinor,
    long CashRefundedMinor,
    long NonCashReversedMinor,
    Guid CorrectionDocumentSnapshotId,
    string ReasonAr,
    string? AmendedNotesAr,
    DateTimeOffset CorrectedAtUtc);
