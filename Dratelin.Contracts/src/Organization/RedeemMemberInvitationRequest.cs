/*
 * Immutable request record for redeeming a member invitation, where the phone number is optional.
 */
namespace Dratelin.Contracts.Organization;

public sealed record RedeemMemberInvitationRequest(
    global::System.Guid OperationId,
    string InvitationToken,
    string DisplayName,
    string Password,
    string? PhoneNumber = null);
