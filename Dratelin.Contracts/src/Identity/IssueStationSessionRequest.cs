/*
 * Immutable request for a session on one station in a branch, with hours defaulting to 24.
 */
namespace Dratelin.Contracts.Identity;

public sealed record IssueStationSessionRequest(
    Guid OperationId,
    Guid BranchId,
    Guid StationId,
    int ExpiresInHours = 24);
