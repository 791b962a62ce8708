namespace Dratelin.Contracts.Common;

/// <summary>
/// Error reply shape carrying a stable <c>Code</c>, a message, the trace id
/// and optional per-field errors.
/// </summary>
public sealed record DratelinProblemDetailsContract(
    string Type,
    string Title,
    int Status,
    string Code,
    string Message,
    string TraceId,
    bool Retryable,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? FieldErrors = null);
