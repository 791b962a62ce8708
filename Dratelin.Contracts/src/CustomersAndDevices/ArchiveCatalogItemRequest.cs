/*
 * Positional record with value equality and init-only properties, holding OperationId,
 * ExpectedVersion and ReasonAr.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record ArchiveCatalogItemRequest(
    Guid OperationId,
    long ExpectedVersion,
    string ReasonAr);
