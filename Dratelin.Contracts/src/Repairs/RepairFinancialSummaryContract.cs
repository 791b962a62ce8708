/*
 * Carries a repair order's money figures as a sealed positional record, with every amount held as
 * a long integer.
 */
namespace Dratelin.Contracts.Repairs;

/// <summary>
/// ApprovedQuoteMinor and PartsCostMinor alone may be null, and equality compares all members by
/// value.
/// </summary>
public sealed record RepairFinancialSummaryContract(
    Guid OrderId,
    string CurrencyCode,
    int MinorUnitScale,
    long InitialEstimatedAmountMinor,
    long? ApprovedQuoteMinor,
    long DiscountMinor,
    long AgreedDiagnosticFeeMinor,
    long PartsTotalMinor,
    long? PartsCostMinor,
    long FinalPayableMinor,
    long ConfirmedPaidMinor,
    long ConfirmedRefundedMinor,
    long NetConfirmedPaidMinor,
    long PendingLocalAmountMinor,
    long BalanceDueMinor,
    long UnsettledCreditMinor,
    string PaymentStatusCode,
    string PaymentStatusLabelAr);
