/*
 * Cancel request needing a version and a reason; the fee is optional and the channel defaults to
 * WEB.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record CancelRepairOrderRequest(
    long ExpectedVersion,
    string ReasonAr,
    long? UpdatedDiagnosticFeeMinor = null,
    string SourceChannel = "WEB"
);
