/*
 * Groups one shift's summary, its current cash totals, its totals by non-cash tender kind, its
 * recorded counts and its recent movements into one record.
 */
namespace Dratelin.Contracts.Finance;

public sealed record CashShiftDetailContract(
    CashShiftSummaryContract Summary,
    long CurrentCashInflowMinor,
    long CurrentCashOutflowMinor,
    long CurrentExpectedCashMinor,
    long NonCashCardMinor,
    long NonCashTransferOrWalletMinor,
    long CustomerReceivableTenderMinor,
    CashCountItemContract[] Counts,
    FinancialMovementItemContract[] RecentMovements);
