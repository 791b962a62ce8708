using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Unified read projection of a single consumed part line on a repair order.
/// Combines inventory consumption identity with a presentation snapshot of
/// price/cost as of issue time.
/// </summary>
/// <remarks>
/// Returned quantities are carried in the quantity counters below, next to
/// the issued and net unreturned quantities.
/// </remarks>
public sealed record RepairPartIssueLineContract(
    Guid IssueLineId,
    Guid RepairOrderId,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    Guid? SerializedUnitId,
    string? SerialOrImei,
    Guid? ReservationId,
    Guid IssueMovementId,
    int IssuedQuantity,
    int ReturnedToSellableQuantity,
    int ReturnedToQuarantineQuantity,
    int NetUnreturnedQuantity,
    long UnitSalePriceMinor,
    long NetLineSaleTotalMinor,
    decimal? UnitCostMinorSnapshot,
    long? NetLineCostTotalMinor,
    string? NotesAr,
    Guid IssuedByUserId,
    DateTimeOffset IssuedAtUtc,
    long RowVersion);

/// <summary>
/// Inline parts summary for one repair order: active reservations, issued
/// part lines and net totals.
/// </summary>
public sealed record RepairOrderPartsSummaryContract(
    Guid RepairOrderId,
    string OrderNumber,
    IReadOnlyList<StockReservationContract> ActiveReservations,
    IReadOnlyList<RepairPartIssueLineContract> IssueLines,
    int TotalNetIssuedQuantity,
    long TotalNetSaleMinor,
    long? TotalNetCostMinor);
