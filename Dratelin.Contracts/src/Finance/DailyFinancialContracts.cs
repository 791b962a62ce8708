/*
 * Declares three sealed positional records that hold data only, with no validation: daily totals
 * and counts, pending local movement items, and per-customer outstanding receivable summaries.
 */
using System;

namespace Dratelin.Contracts.Finance;

/// <summary>
/// Only GrossProfitMarginMinor is nullable, so it can be absent while every other total and count
/// must be given.
/// </summary>
public sealed record DailyFinancialMetricsContract(
    long GrossConfirmedSalesMinor,
    long ConfirmedReturnsMinor,
    long NetSalesMinor,
    long TotalCashCollectionsMinor,
    long TotalExternalCardCollectionsMinor,
    long TotalTransferOrWalletCollectionsMinor,
    long TotalReceivableRecognizedMinor,
    long TotalReceivableCollectedMinor,
    long TotalStandaloneExpensesMinor,
    long TotalCashTransfersBetweenBoxesMinor,
    long TotalCashRefundsDisbursedMinor,
    long TotalPendingLocalCollectionsMinor,
    int ConfirmedMovementsCount,
    int PendingLocalMovementsCount,
    long? GrossProfitMarginMinor
);

public sealed record DailyOfflinePendingItemContract(
    Guid MovementId,
    string MovementNumber,
    string SourceTypeCode,
    Guid SourceId,
    string PaymentMethodCode,
    long AmountMinor,
    DateTimeOffset OccurredAtUtc,
    string StatusLabelAr
);

/// <summary>
/// Records compare by value, so two items with equal fields are equal.
/// </summary>
public sealed record CustomerReceivableOverviewItemContract(
    Guid CustomerId,
    string CustomerDisplayName,
    string CustomerPhone,
    long TotalOutstandingReceivableMinor,
    int OpenReceivablesCount,
    DateTimeOffset OldestReceivableDateUtc
);
