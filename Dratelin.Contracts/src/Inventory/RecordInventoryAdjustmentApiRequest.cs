/*
 * Request to record a stock adjustment by a signed quantity delta, with optional unit cost and
 * serial numbers.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record RecordInventoryAdjustmentApiRequest(
    Guid? OperationId,
    string AdjustmentKindCode,
    int QuantityDelta,
    decimal? UnitCostMinor = null,
    IReadOnlyList<string>? SerialNumbers = null,
    string ReasonAr = "تسوية مخزنية معتمدة",
    long? ExpectedBalanceRowVersion = null,
    string SourceChannel = "WEB");
