namespace Dratelin.Contracts.Organization;

/// <summary>
/// Owner picks a target manager and starts an ownership transfer.
/// </summary>
public sealed record InitiateOwnershipTransferRequest(
    Guid OperationId,
    Guid TargetMembershipId,
    string ReasonAr);

/// <summary>
/// Target manager accepts the transfer. ExpectedVersion is the version the
/// pending state is expected to be at (OCC).
/// </summary>
public sealed record AcceptOwnershipTransferRequest(
    Guid OperationId,
    long ExpectedVersion);
