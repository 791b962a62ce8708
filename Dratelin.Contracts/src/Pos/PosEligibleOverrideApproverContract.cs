/*
 * Immutable record naming a user eligible to approve overrides, with role code.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosEligibleOverrideApproverContract(Guid UserId, string DisplayName, string RoleCode);
