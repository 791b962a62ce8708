/*
 * Immutable request to create a purchase. Only the supplier, the invoice number and the settlement
 * mode are required; every other member defaults to zero or null.
 */
namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// Lines defaults to null, not an empty list, so a consumer must handle a purchase with no line
/// set.
/// </summary>
public sealed record CreatePurchaseApiRequest(
    Guid SupplierId,
    string SupplierInvoiceNumber,
    string SettlementModeCode,
    string? PaymentMethodCode = null,
    long InitialPaidAmountMinor = 0,
    Guid? CashBoxId = null,
    string? ExternalReference = null,
    long HeaderDiscountMinor = 0,
    long ShippingAndFeesMinor = 0,
    decimal OptionalTaxPercent = 0m,
    DateTimeOffset? PurchaseDateUtc = null,
    DateTimeOffset? DueAtUtc = null,
    string? NotesAr = null,
    IReadOnlyList<PurchaseLineInputRequest>? Lines = null,
    Guid? OperationId = null);
