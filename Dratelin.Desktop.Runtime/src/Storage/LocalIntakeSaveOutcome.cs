/*
 * Result of saving an intake locally, carrying the saved order row and its queued operation.
 */
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Workspace;

namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// FieldErrors defaults to null when no per-field errors are supplied.
/// </summary>
public sealed record LocalIntakeSaveOutcome(
    bool Succeeded,
    string StatusCode,
    string MessageAr,
    WorkspaceOrderRowContract Order,
    DesktopQueuedOperationContract QueuedOperation,
    IReadOnlyDictionary<string, string>? FieldErrors = null);
