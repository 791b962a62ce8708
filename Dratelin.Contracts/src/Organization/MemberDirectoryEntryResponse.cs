/*
 * Immutable positional record describing one member directory entry, including a read-only list of
 * role summary strings.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// The trailing PIN and phone parameters have defaults, so callers may omit them.
/// </summary>
public sealed record MemberDirectoryEntryResponse(
    global::System.Guid MembershipId,
    global::System.Guid UserId,
    string Email,
    string DisplayName,
    bool IsOwner,
    bool IsActive,
    bool HasAllBranchesAccess,
    long PolicyVersion,
    int ConsumedSeatCount,
    long Version,
    global::System.Collections.Generic.IReadOnlyList<string> AssignedRoleSummaries,
    bool HasStationPin = false,
    global::System.DateTimeOffset? StationPinUpdatedAtUtc = null,
    string? PhoneNumber = null);
