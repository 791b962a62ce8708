/*
 * Immutable supplier-payment request naming the supplier, payment method and amount, with an
 * optional cash box, allocations and operation id.
 */
namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// When omitted, AllocateOpeningBalanceFirst is false and Allocations is null.
/// </summary>
public sealed record PaySupplierApiRequest(
    Guid SupplierId,
    string PaymentMethodCode,
    long AmountMinor,
    Guid? CashBoxId = null,
    string? ExternalReference = null,
    string? NotesAr = null,
    bool AllocateOpeningBalanceFirst = false,
    IReadOnlyList<ExplicitPurchasePaymentAllocationRequest>? Allocations = null,
    Guid? OperationId = null);
