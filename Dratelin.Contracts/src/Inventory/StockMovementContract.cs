namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Read-only view of a stock movement (audit trail entry).
/// </summary>
public sealed record StockMovementContract(
    Guid MovementId,
    Guid BranchId,
    Guid LocationId,
    string LocationNameAr,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    Guid? SerializedUnitId,
    string? SerialOrImei,
    string MovementNumber,
    string MovementTypeCode,
    string MovementTypeLabelAr,
    int QuantityDelta,
    int OnHandBefore,
    int OnHandAfter,
    decimal? UnitCostMinorSnapshot,
    long? TotalCostMinorSnapshot,
    long? UnitSalePriceMinorSnapshot,
    string SourceEntityType,
    Guid? SourceEntityId,
    string ReasonAr,
    Guid ActorUserId,
    DateTimeOffset CreatedAtUtc);
