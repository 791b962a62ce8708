namespace Dratelin.Contracts.Operations;

/// <summary>
/// Diagnostics response for outbox jobs.
/// </summary>
public sealed record OutboxJobDiagnosticContract(
    Guid Id,
    Guid TenantId,
    Guid? BranchId,
    Guid SourceOperationId,
    string MessageType,
    string Status,
    int AttemptCount,
    int MaxAttempts,
    string? LastErrorCode,
    string? RedactedFailureSummary,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset NextAttemptAtUtc,
    DateTimeOffset? ProcessedAtUtc);
