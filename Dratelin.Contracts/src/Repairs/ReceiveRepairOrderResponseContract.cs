/*
 * Response to receiving a repair order, carrying its detail, customer and device flags, triggered
 * documents, and deposit voucher references that default to null.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record ReceiveRepairOrderResponseContract(
    RepairOrderDetailContract Order,
    bool ReusedExistingCustomer,
    bool CreatedNewDevice,
    IReadOnlyList<TriggeredDocumentReferenceContract> DocumentTriggers,
    Guid SameCustomerNextDevicePrefillCustomerId,
    Guid? InitialDepositVoucherId = null,
    string? InitialDepositVoucherNumber = null,
    Guid? InitialDepositDocumentSnapshotId = null
);
