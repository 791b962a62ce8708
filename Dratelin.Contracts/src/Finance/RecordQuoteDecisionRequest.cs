/*
 * Immutable input for recording a customer's quote decision. Only the order version and decision
 * code are required.
 */
namespace Dratelin.Contracts.Finance;

public sealed record RecordQuoteDecisionRequest(
    long ExpectedOrderVersion,
    string CustomerDecisionCode,
    string CustomerApprovalSource = "IN_BRANCH",
    long? UpdatedAgreedDiagnosticFeeMinor = null,
    string? ReasonAr = null,
    string? NotesAr = null,
    string SourceChannel = "WEB");
