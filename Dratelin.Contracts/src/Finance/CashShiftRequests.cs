/*
 * Holds the requests to open a shift, record a count and close a shift, each with an operation id,
 * and a response that pairs shift detail with a message.
 */
namespace Dratelin.Contracts.Finance;

public sealed record OpenCashShiftRequest(
    Guid OperationId,
    Guid CashBoxId,
    long OpeningBalanceMinor,
    string? OpeningNotesAr = null);

public sealed record RecordCashCountRequest(
    Guid OperationId,
    string CountKindCode,
    long TotalCountedMinor,
    string? DenominationsJson = null,
    string? NotesAr = null);

/// <summary>
/// The delta approval fields default to null, so callers may leave them out.
/// </summary>
public sealed record CloseCashShiftRequest(
    Guid OperationId,
    long ActualCashMinor,
    Guid? DeltaApproverUserId = null,
    string? DeltaApprovalReasonAr = null,
    string? ClosingNotesAr = null,
    string? DeltaApprovalTicket = null);

public sealed record CashShiftMutationResponseContract(
    CashShiftDetailContract Shift,
    string MessageAr);
