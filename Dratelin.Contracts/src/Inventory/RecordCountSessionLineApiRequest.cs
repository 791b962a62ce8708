/*
 * Carries one counted quantity for a variant; notes default to null and the channel to "WEB".
 */
namespace Dratelin.Contracts.Inventory;

public sealed record RecordCountSessionLineApiRequest(
    Guid? OperationId,
    Guid VariantId,
    int CountedQuantity,
    string? NotesAr = null,
    string SourceChannel = "WEB");
