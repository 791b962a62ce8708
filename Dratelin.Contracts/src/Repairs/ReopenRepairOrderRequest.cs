/*
 * Reopen request needing a version and a reason; the status, device-return and offline fields are
 * optional, and the channel defaults to WEB.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record ReopenRepairOrderRequest(
    long ExpectedVersion,
    string ReasonAr,
    string? RestoredWorkStatusCode = null,
    bool DevicePhysicallyReturnedToBranch = false,
    bool IsOfflineExecution = false,
    string SourceChannel = "WEB"
);
