/*
 * Immutable positional records that carry platform administrator data: a read-only summary for
 * listings, and request bodies for inviting an admin, setting active status and assigning roles.
 * They hold no validation.
 */
namespace Dratelin.Contracts.Platform;

public sealed record PlatformAdminUserSummaryDto(
    Guid Id,
    string Email,
    string FullName,
    bool IsActive,
    bool HasMfaEnabled,
    IReadOnlyList<string> Roles,
    DateTimeOffset CreatedAtUtc);

public sealed record InvitePlatformAdminRequest(
    string Email,
    string FullName,
    IReadOnlyList<string> InitialRoles);

public sealed record TogglePlatformAdminStatusRequest(bool IsActive);

public sealed record AssignPlatformAdminRolesRequest(IReadOnlyList<string> Roles);
