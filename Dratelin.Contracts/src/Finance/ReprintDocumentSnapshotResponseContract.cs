/*
 * Reprint result that pairs the snapshot with its reprint sequence number and the printer delivery
 * outcome.
 */
namespace Dratelin.Contracts.Finance;

public sealed record ReprintDocumentSnapshotResponseContract(
    DocumentSnapshotContract Snapshot,
    int ReprintSequenceNumber,
    bool PrinterDeliverySucceeded,
    string PrinterStatusMessageAr);
