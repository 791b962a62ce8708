/*
 * Carries the inputs for approving a count session; omitted trailing arguments default to false,
 * null and "WEB".
 */
namespace Dratelin.Contracts.Inventory;

public sealed record ApproveCountSessionApiRequest(
    Guid? OperationId,
    long ExpectedSessionVersion,
    bool AcknowledgePostStartMovements = false,
    string? ApprovalNotesAr = null,
    string SourceChannel = "WEB");
