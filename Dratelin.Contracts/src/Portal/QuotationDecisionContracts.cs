/*
 * Records carry a customer's accept-or-reject of one quotation version and the success, message
 * and status sent back.
 */
namespace Dratelin.Contracts.Portal;

public sealed record CustomerQuotationDecisionRequest(
    int QuotationVersion,
    bool IsAccepted,
    string? CustomerNotesAr);

public sealed record CustomerQuotationDecisionResponse(
    bool Success,
    string MessageAr,
    string Status);
