/*
 * Immutable records holding a cash shift's computed results: expected-balance totals split by
 * tender kind, and the gap between expected and counted cash.
 */
namespace Dratelin.Rules;

public sealed record CashShiftExpectedBalanceEvaluation(
    long OpeningBalanceMinor,
    long TotalCashInflowMinor,
    long TotalCashOutflowMinor,
    long ExpectedCashDrawerMinor,
    long TotalNonCashCardMinor,
    long TotalNonCashTransferOrWalletMinor,
    long TotalCustomerReceivableTenderMinor,
    int CashInflowCount,
    int CashOutflowCount
);

/// <summary>
/// Stores each flag independently; nothing here checks them against DifferenceMinor.
/// </summary>
public sealed record CashShiftDeltaEvaluation(
    long ExpectedCashMinor,
    long ActualCountedCashMinor,
    long DifferenceMinor,
    bool HasDiscrepancy,
    bool IsSurplus,
    bool IsDeficit,
    bool RequiresApproval,
    string SummaryAr
);
