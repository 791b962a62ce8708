/*
 * Immutable records holding one locally queued operation, with its payload kept as a JSON string,
 * and a dashboard snapshot of counts and totals.
 */
namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// As a record, rows compare by value, so two rows with identical fields are equal.
/// </summary>
public sealed record LocalStationQueueRow(
    Guid OperationId,
    Guid TenantId,
    Guid BranchId,
    string OperationType,
    string Status,
    string VoucherNumber,
    string SummaryAr,
    DateTimeOffset CreatedAtUtc,
    string PayloadJson);

public sealed record LocalStationDashboardSummary(
    int ActiveRepairsCount,
    int ReadyForDeliveryCount,
    int TodayReceivedCount,
    long TodaySalesTotalMinor,
    long TodayReceiptsTotalMinor,
    int LowStockCount,
    int PendingQueueCount);
