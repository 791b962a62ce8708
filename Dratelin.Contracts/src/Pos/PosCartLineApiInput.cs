/*
 * Immutable record for one POS cart line input; omitted trailing arguments give discount kind
 * "NONE", value 0m and no performer.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosCartLineApiInput(
    string LineKindCode,
    Guid? VariantId,
    Guid? ServiceTypeId,
    string? SerialOrImei,
    string? CustomTitleAr,
    long? CustomUnitPriceMinor,
    int Quantity,
    string DiscountKindCode = "NONE",
    decimal DiscountInputValue = 0m,
    Guid? PerformerEmployeeId = null);
