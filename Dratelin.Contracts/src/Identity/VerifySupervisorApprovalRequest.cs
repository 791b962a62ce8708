/*
 * Immutable request to check an approver's PIN or password for a given action and amount.
 */
namespace Dratelin.Contracts.Identity;

public sealed record VerifySupervisorApprovalRequest(
    Guid ApproverUserId,
    string SecretPinOrPassword,
    string ActionKind,
    long ContextAmountMinor,
    string ReasonAr);
