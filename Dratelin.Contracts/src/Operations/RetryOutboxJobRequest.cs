namespace Dratelin.Contracts.Operations;

/// <summary>
/// Request to retry an outbox job.
/// </summary>
public sealed record RetryOutboxJobRequest(
    Guid OperationId,
    string Reason);
