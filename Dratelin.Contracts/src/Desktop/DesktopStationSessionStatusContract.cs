/*
 * Reports a station's enrollment, identity, offline readiness and snapshot details, along with
 * free disk bytes and pending queue count, as one immutable record.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopStationSessionStatusContract(
    bool IsEnrolled,
    Guid? StationId,
    Guid? TenantId,
    Guid? BranchId,
    string? StationCode,
    string? StationEpoch,
    bool IsReadyForOffline,
    long? SnapshotVersion,
    DateTimeOffset? SnapshotGeneratedAtUtc,
    long AvailableDiskBytes,
    int PendingQueueCount);
