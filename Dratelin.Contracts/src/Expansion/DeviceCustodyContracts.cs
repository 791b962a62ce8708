/*
 * Immutable records for device custody transfers: a dispatch request, a receipt request, and a
 * response joining both sides.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record DispatchDeviceTransferRequest(
    Guid RepairOrderId,
    Guid DestinationBranchId,
    string? AccessoriesTransferredAr,
    string? DispatchNotesAr);

public sealed record ReceiveDeviceTransferRequest(
    string? AccessoriesReceivedAr,
    string? DiscrepancyNotesAr);

/// <summary>
/// Dispatch fields are non-nullable, while receiver, receipt time and received-accessory fields are
/// nullable, so a response can carry no receipt data.
/// </summary>
public sealed record DeviceCustodyTransferResponse(
    Guid Id,
    Guid TenantId,
    string TransferNumber,
    Guid RepairOrderId,
    Guid DeviceId,
    Guid CustomerId,
    Guid SourceBranchId,
    Guid DestinationBranchId,
    Guid SenderUserId,
    DateTimeOffset DispatchedAtUtc,
    string? AccessoriesTransferredAr,
    string? DispatchNotesAr,
    string Status,
    Guid? ReceiverUserId,
    DateTimeOffset? ReceivedAtUtc,
    string? AccessoriesReceivedAr,
    string? DiscrepancyNotesAr);
