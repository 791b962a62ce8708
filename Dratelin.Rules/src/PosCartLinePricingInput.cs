namespace Dratelin.Rules;

/// <summary>
/// One quoted cart line for POS pricing and the price-floor ladder. No device identity, secrets, or free-text errors.
/// </summary>
public sealed record PosCartLinePricingInput(
    int LineIndex,
    PosLineKind LineKind,
    Guid? VariantId,
    Guid? ServiceTypeId,
    string NormalizedSerial,
    bool IsSerialized,
    int Quantity,
    long UnitListPriceMinor,
    QuoteDiscountKind LineDiscountKind,
    decimal LineDiscountInputValue,
    PriceFloorPolicy ItemFloorPolicy,
    PriceFloorPolicy CategoryFloorPolicy,
    decimal UnitCostMinorForFloor,
    long VariantRowVersion);
