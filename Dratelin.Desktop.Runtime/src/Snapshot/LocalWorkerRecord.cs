namespace Dratelin.Desktop.Runtime.Snapshot;

/// <summary>
/// Local worker metadata mirrored from cloud for outbox auth validation.
/// </summary>
public sealed record LocalWorkerRecord(Guid UserId, string DisplayName, string Username, string RoleCode, IReadOnlyList<string> Permissions, string? StationPinHash = null);
