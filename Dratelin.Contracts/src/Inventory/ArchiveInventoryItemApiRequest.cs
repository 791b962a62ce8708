/*
 * Request to archive an inventory item; Archived defaults to true, so omitting it archives.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record ArchiveInventoryItemApiRequest(
    Guid? OperationId,
    long ExpectedVariantVersion,
    bool Archived = true,
    string? ReasonAr = null,
    string SourceChannel = "WEB");
