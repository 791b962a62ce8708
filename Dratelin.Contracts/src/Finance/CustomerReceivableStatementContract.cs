/*
 * Immutable records describing a customer's receivable statement: per-document open items, an
 * outstanding total and count, and recent settlement movements, with money held as long integers.
 */
namespace Dratelin.Contracts.Finance;

public sealed record CustomerReceivableOpenItemContract(
    Guid OriginalSourceId,
    string? SourceTypeCode,
    string? SourceDocumentNumber,
    DateTimeOffset DocumentDateUtc,
    long OriginalReceivableAmountMinor,
    long SettledAmountMinor,
    long RemainingBalanceMinor
);

/// <summary>
/// Record equality compares the two arrays by reference, not by their contents.
/// </summary>
public sealed record CustomerReceivableStatementContract(
    Guid CustomerId,
    string CustomerDisplayName,
    string? CustomerPhone,
    long TotalOutstandingReceivableMinor,
    int OpenReceivablesCount,
    CustomerReceivableOpenItemContract[] OpenItems,
    FinancialMovementItemContract[] RecentSettlements
);
