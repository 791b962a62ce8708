/*
 * Immutable request carrying a new device summary and quoted price, with an operation id and an
 * expected version.
 */
namespace Dratelin.Contracts.Identity;

public sealed record UpdateScopedWorkItemRequest(
    Guid OperationId,
    long ExpectedVersion,
    string DeviceSummary,
    long QuotedPriceMinor);
