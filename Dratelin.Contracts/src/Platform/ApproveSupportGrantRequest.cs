/*
 * Immutable positional record bundling a ticket, grantee, duration in minutes and scope.
 */
namespace Dratelin.Contracts.Platform;

/// <summary>
/// AllowedFieldsJson defaults to null when a caller leaves it out.
/// </summary>
public sealed record ApproveSupportGrantRequest(
    Guid TicketId,
    Guid GrantedToAdminUserId,
    int DurationMinutes,
    string AllowedScope,
    string? AllowedFieldsJson = null);
