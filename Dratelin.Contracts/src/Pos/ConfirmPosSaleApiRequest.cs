/*
 * Defines the immutable request for confirming a point-of-sale sale, carrying cart lines with
 * optional discount, tax, tender, price-override and approval details.
 */
namespace Dratelin.Contracts.Pos;

/// <summary>
/// Lines and the three nullable ids must always be passed; the rest default to discount kind "NONE"
/// with value 0, and null or false otherwise.
/// </summary>
public sealed record ConfirmPosSaleApiRequest(
    Guid? OperationId,
    Guid? CustomerId,
    Guid? CashBoxId,
    IReadOnlyList<PosCartLineApiInput> Lines,
    string CartDiscountKindCode = "NONE",
    decimal CartDiscountInputValue = 0m,
    decimal? OptionalTaxPercent = null,
    IReadOnlyList<PosSplitTenderApiInput>? Tenders = null,
    long? CustomerReceivableMinor = null,
    long? CashTenderedMinor = null,
    bool ApprovePriceFloorOverride = false,
    Guid? OverrideApproverUserId = null,
    string? OverrideReasonAr = null,
    string? ExpectedCartPricingFingerprint = null,
    Guid? SalespersonEmployeeId = null,
    string? NotesAr = null,
    string? OverrideApprovalTicket = null,
    string? DiscountApprovalTicket = null);
