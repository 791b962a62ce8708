/*
 * Bundles one purchase's summary, Arabic notes, lines, optional goods receipt, supplier returns
 * and payment allocations into a single immutable detail record.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record PurchaseDetailContract(
    PurchaseSummaryContract Summary,
    string NotesAr,
    IReadOnlyList<PurchaseLineContract> Lines,
    GoodsReceiptContract? GoodsReceipt,
    IReadOnlyList<SupplierReturnContract> Returns,
    IReadOnlyList<SupplierPaymentAllocationSummaryContract> PaymentAllocations);
