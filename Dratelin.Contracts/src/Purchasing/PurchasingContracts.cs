/*
 * Immutable records carry purchasing input: supplier edits, supplier archiving and new purchases,
 * whose optional Lines list holds PurchaseLineInputRequest items. Every request except the line
 * record carries an OperationId, and most optional fields default to null or zero.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record UpdateSupplierRequest(
    Guid OperationId,
    string DisplayName,
    string? RawPhone = null,
    string? PhoneProfileCode = null,
    string? TaxRegistrationNumber = null,
    int PaymentTermsDays = 0,
    string? GeneralNotes = null,
    long ExpectedRowVersion = 0);

public sealed record ArchiveSupplierRequest(
    Guid OperationId,
    string ReasonAr,
    long ExpectedRowVersion = 0);

/// <summary>
/// SerialNumbers defaults to null when omitted.
/// </summary>
public sealed record PurchaseLineInputRequest(
    Guid VariantId,
    int Quantity,
    long UnitCostMinor,
    long LineDiscountMinor = 0,
    IReadOnlyList<string>? SerialNumbers = null);

/// <summary>
/// Amounts are whole long values. OptionalTaxPercent alone is a decimal, and both dates default to
/// null.
/// </summary>
public sealed record CreatePurchaseRequest(
    Guid OperationId,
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
    IReadOnlyList<PurchaseLineInputRequest>? Lines = null);
