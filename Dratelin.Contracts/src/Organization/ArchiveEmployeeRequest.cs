/*
 * Immutable request data: an operation identifier, an expected version number and a reason string.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// Positional record, so two instances are equal when all three values match.
/// </summary>
public sealed record ArchiveEmployeeRequest(
    Guid OperationId,
    long ExpectedVersion,
    string ReasonAr);
