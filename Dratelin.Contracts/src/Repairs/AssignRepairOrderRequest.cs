/*
 * Request records for four changes to a repair order; each one starts with an ExpectedVersion
 * value.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record AssignRepairOrderRequest(
    long ExpectedVersion,
    Guid? EmployeeId,
    string? NotesAr = null
);

public sealed record UpdateRepairDiagnosisRequest(
    long ExpectedVersion,
    string DiagnosisSummaryAr,
    string InternalTechnicianNotesAr
);

/// <summary>
/// Callers must pass ApprovedQuoteMinor, though it may be null; DiscountMinor defaults to 0 and the
/// remaining fields to null.
/// </summary>
public sealed record UpdateRepairQuoteRequest(
    long ExpectedVersion,
    long? ApprovedQuoteMinor,
    long DiscountMinor = 0,
    long? AgreedDiagnosticFeeMinor = null,
    int? ConfiguredWarrantyDays = null,
    string? NotesAr = null
);

/// <summary>
/// SourceChannel defaults to "WEB" when the caller omits it.
/// </summary>
public sealed record TransitionRepairWorkStatusRequest(
    long ExpectedVersion,
    string TargetWorkStatusCode,
    string? ReasonAr = null,
    string? NotesAr = null,
    string SourceChannel = "WEB"
);
