/*
 * Immutable request carrying an archive reason, an expected row version and an optional operation
 * id.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record ArchiveSupplierApiRequest(
    string ReasonAr,
    long ExpectedRowVersion = 0,
    Guid? OperationId = null);
