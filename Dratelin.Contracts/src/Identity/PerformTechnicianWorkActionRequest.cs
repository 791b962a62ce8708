/*
 * Immutable request to move one operation to a next status, checked against an expected version.
 */
namespace Dratelin.Contracts.Identity;

public sealed record PerformTechnicianWorkActionRequest(
    Guid OperationId,
    long ExpectedVersion,
    string NextStatusCode,
    string? DiagnosticNote);
