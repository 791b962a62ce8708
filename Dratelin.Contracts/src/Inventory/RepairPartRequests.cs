/*
 * Immutable request records for issuing a repair part by variant and quantity, and for returning
 * one to a destination code with a reason.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record IssueRepairPartApiRequest(
    Guid? OperationId,
    Guid VariantId,
    int Quantity,
    Guid? ReservationId = null,
    string? SerialOrImei = null,
    long? OverrideUnitSalePriceMinor = null,
    string? NotesAr = null,
    string SourceChannel = "WEB");

/// <summary>
/// Unlike the issue request, this carries no variant id.
/// </summary>
public sealed record ReturnRepairPartApiRequest(
    Guid? OperationId,
    int Quantity,
    string DestinationCode,
    string ReasonAr,
    string SourceChannel = "WEB");
