/*
 * Describes one split-tender payment part; ExternalReference defaults to null when omitted.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosSplitTenderApiInput(
    string PaymentMethodCode,
    long AmountMinor,
    string? ExternalReference = null);
