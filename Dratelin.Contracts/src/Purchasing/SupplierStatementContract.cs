using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// Opening snapshot for the supplier account plus the chronological ledger
/// that follows, held in <see cref="LedgerEntries"/>.
/// </summary>
public sealed record SupplierStatementContract(
    SupplierSummaryContract Supplier,
    string CurrencyCode,
    int MinorUnitScale,
    // ── opening snapshot ────────────────────────────────────────────
    long? OpeningPayableMinor,
    long? OpeningPayablePaidMinor,
    long? OpeningPayableRemainingMinor,
    // ── totals ──────────────────────────────────────────────────────
    long? PurchasesTotalMinor,
    long? PaidOnPurchasesMinor,
    long? ReturnsPayableReductionMinor,
    long? ReturnsCashRefundMinor,
    long? SupplierCreditGeneratedMinor,
    long? OutstandingTotalMinor,
    // ── detail lists ────────────────────────────────────────────────
    IReadOnlyList<PurchaseSummaryContract> OpenPurchases,
    IReadOnlyList<SupplierLedgerEntryContract> LedgerEntries);

/// <summary>
/// One chronological account event in the supplier ledger.
/// </summary>
public sealed record SupplierLedgerEntryContract(
    DateTimeOffset OccurredAtUtc,
    string EntryKindCode,
    string EntryKindLabelAr,
    string ReferenceNumber,
    Guid? PurchaseId,
    // Book effect on the amount owed to the supplier:
    long? DebitPayableAddedMinor,
    long? CreditPayableSettledMinor,
    // Running balance after this entry.
    long? RunningBranchPayableMinor,
    Guid? DocumentSnapshotId,
    string? NotesAr);
