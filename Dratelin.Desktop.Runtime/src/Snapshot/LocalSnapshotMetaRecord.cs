namespace Dratelin.Desktop.Runtime.Snapshot;

/// <summary>
/// Durable local mirror of published snapshot metadata.
/// </summary>
public sealed record LocalSnapshotMetaRecord(
    Guid SnapshotId,
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationEpoch,
    long SnapshotVersion,
    string ChecksumSha256,
    bool IsReadyForOffline,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset AppliedAtUtc);
