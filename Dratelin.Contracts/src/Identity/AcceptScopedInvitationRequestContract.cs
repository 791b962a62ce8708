/*
 * Immutable request holding an invitation token to accept; TenantId defaults to null when omitted.
 */
namespace Dratelin.Contracts.Identity;

public sealed record AcceptScopedInvitationRequestContract(
    string Token,
    Guid? TenantId = null);
