/*
 * Immutable result that carries an approval ticket tied to one approver and one action, with an
 * expiry time.
 */
namespace Dratelin.Contracts.Identity;

public sealed record VerifySupervisorApprovalResponse(
    string ApprovalTicket,
    Guid ApproverUserId,
    string ApproverDisplayName,
    string ActionKind,
    DateTimeOffset ExpiresAtUtc);
