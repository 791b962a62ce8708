namespace Dratelin.Contracts.Pos;

// ==========================================================================
// DTOs read from the POS services. These live in the neutral
// Dratelin.Contracts assembly so services consume them without
// referencing module csproj files, per the decoupling rule. Read
// contracts never expose EF entities.
// ==========================================================================

/// <summary>
/// Government and common lookup data required to create a POS customer
/// before the customer can select or create a loyalty card.
/// </summary>
public sealed record PosCustomerReferenceDataContract(
    IReadOnlyList<PosReferenceOptionContract> Residencies,
    IReadOnlyList<PosReferenceOptionContract> MaritalStatuses,
    IReadOnlyList<PosReferenceOptionContract> Titles,
    IReadOnlyList<PosReferenceOptionContract> Nationalities,
    IReadOnlyList<PosReferenceOptionContract> RegularOccupations,
    IReadOnlyList<PosReferenceOptionContract> Governorates,
    IReadOnlyList<IReadOnlyList<PosReferenceOptionContract>> Cities);

/// <summary>
/// One inactive-or-active source lookup value with an Arabic fallback and
/// optional localized Kurdish/English display labels.
/// </summary>
public sealed record PosReferenceOptionContract(
    Guid Id,
    string Code,
    string LabelAr,
    string? LabelKu,
    string? LabelEn,
    bool IsActive);

/// <summary>
/// One element of the returnable-invoice picker. Excludes lines that
/// already have an OPEN/APPROVED return request; a PARTIAL_RETURNED sale
/// stays selectable.
/// </summary>
public sealed record PosReturnableInvoiceContract(
    Guid SaleId,
    string SaleNumber,
    DateTimeOffset SaleDateUtc,
    string? CustomerName,
    string CurrencyCode,
    int MinorUnitScale,
    long SaleTotalMinor,
    long RemainingReturnableMinor,
    string Status);

/// <summary>
/// One returnable line of a sale, computed as the original line minus
/// accepted + open return quantities.
/// </summary>
public sealed record PosReturnableInvoiceLineContract(
    Guid SaleItemId,
    int LineNumber,
    Guid ItemId,
    string ItemSku,
    string ItemNameAr,
    decimal Quantity,
    long UnitPriceMinor,
    Guid ConsumptionUnitId,
    string ConsumptionUnitCodeAr,
    decimal ReturnableQuantity,
    long ReturnableSubtotalMinor,
    string CostMethod);

/// <summary>
/// Full detail of a saved POS return, including lines.
/// <c>ReceivableOffsetMinor</c> is non-zero when the operator linked the
/// return to a receivable installment. <c>RefundPaymentMethodCode</c> is
/// <c>null</c> when no cash was disbursed; the source_type of the
/// refund voucher is always <c>POS_RETURN</c> and is not exposed here.
/// </summary>
public sealed record PosReturnDetailContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid OriginalSaleId,
    string ReturnNumber,
    Guid? CustomerId,
    Guid CashBoxId,
    Guid? CashShiftId,
    string CurrencyCode,
    int MinorUnitScale,
    long ReturnTotalMinor,
    long ReceivableOffsetMinor,
    long ExchangeCreditAppliedMinor,
    Guid? ExchangeReplacementSaleId,
    string? ExchangeReplacementSaleNumber,
    long ExchangeNetCustomerPaidMinor,
    long RefundDisbursedMinor,
    string? RefundPaymentMethodCode,
    string? RefundPaymentMethodLabelAr,
    string? RefundExternalReference,
    Guid? ReceivableAdjustmentVoucherId,
    Guid? RefundPrimaryVoucherId,
    Guid ReturnDocumentSnapshotId,
    string ReasonAr,
    Guid OperationId,
    DateTimeOffset ReturnedAtUtc,
    IReadOnlyList<PosReturnLineContract> Lines,
    long RowVersion);
