/*
 * Positional record carrying an operation identifier and an expected version number.
 */
namespace Dratelin.Contracts.Organization;

public sealed record RevokeRoleAssignmentRequest(
    Guid OperationId,
    long ExpectedVersion);
