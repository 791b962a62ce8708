/*
 * Immutable records for moving an amount between two cash boxes: a request coming in, the recorded
 * transfer going out, and a response that wraps that transfer with a message.
 */
namespace Dratelin.Contracts.Finance;

/// <summary>
/// ApproverUserId is optional and defaults to null, and OperationId reappears on the recorded
/// transfer.
/// </summary>
public sealed record CashTransferRequest(
    Guid OperationId,
    Guid SourceCashBoxId,
    Guid DestinationCashBoxId,
    long AmountMinor,
    string ReasonAr,
    Guid? ApproverUserId = null);

/// <summary>
/// The source and destination sides each get their own movement id and voucher id and number, so
/// one transfer carries two paired entries.
/// </summary>
public sealed record CashTransferContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string TransferNumber,
    Guid SourceCashBoxId,
    string SourceCashBoxDisplayName,
    Guid DestinationCashBoxId,
    string DestinationCashBoxDisplayName,
    long AmountMinor,
    string CurrencyCode,
    int MinorUnitScale,
    Guid SourceMovementId,
    Guid DestinationMovementId,
    Guid SourceVoucherId,
    string SourceVoucherNumber,
    Guid DestinationVoucherId,
    string DestinationVoucherNumber,
    Guid ActorUserId,
    Guid? ApprovedByUserId,
    string ReasonAr,
    DateTimeOffset TransferredAtUtc,
    Guid OperationId);

public sealed record CashTransferMutationResponseContract(
    CashTransferContract Transfer,
    string MessageAr);
