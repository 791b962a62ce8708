/*
 * Carries a title and an optional location for starting a count session.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record StartCountSessionApiRequest(
    Guid? OperationId,
    string TitleAr,
    Guid? LocationId = null,
    string SourceChannel = "WEB");
