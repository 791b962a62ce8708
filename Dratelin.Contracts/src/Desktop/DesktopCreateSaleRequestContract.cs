/*
 * Immutable desktop sale request holding line items, a total in minor units, and a payment method
 * that defaults to "Cash".
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopCreateSaleRequestContract(
    Guid OperationId,
    Guid BranchId,
    string CustomerName,
    string CustomerPhone,
    IReadOnlyList<DesktopSaleItemContract> Items,
    long TotalAmountMinor,
    string PaymentMethod = "Cash",
    Guid? DrawerId = null,
    Guid? ShiftId = null,
    string? NotesAr = null);
