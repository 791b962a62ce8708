/*
 * Declares immutable records for a branch's financial ledger view and its journal entry summaries,
 * with every amount held as a long integer in minor units next to a MinorUnitScale.
 */
namespace Dratelin.Contracts.Finance;

/// <summary>
/// Debit and credit totals share the entry's CurrencyCode and MinorUnitScale.
/// </summary>
public sealed record JournalEntrySummaryContract(
    Guid Id,
    string EntryNumber,
    Guid VoucherId,
    string SourceTypeCode,
    Guid SourceId,
    string EntryCategoryCode,
    string DirectionCode,
    string PaymentMethodCode,
    string CurrencyCode,
    int MinorUnitScale,
    long TotalDebitMinor,
    long TotalCreditMinor,
    string SummaryAr,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset PostedAtUtc);

/// <summary>
/// Confirmed and pending totals are separate fields, and nothing here checks that ConfirmedNetMinor
/// equals inbound minus outbound.
/// </summary>
public sealed record BranchFinancialLedgerViewContract(
    Guid TenantId,
    Guid BranchId,
    string CurrencyCode,
    int MinorUnitScale,
    long ConfirmedInboundMinor,
    long ConfirmedOutboundMinor,
    long ConfirmedNetMinor,
    long ConfirmedPhysicalCashNetMinor,
    long PendingLocalInboundMinor,
    long PendingLocalOutboundMinor,
    IReadOnlyList<FinancialMovementItemContract> Movements,
    IReadOnlyList<FinancialVoucherContract> Vouchers,
    IReadOnlyList<JournalEntrySummaryContract> JournalEntries,
    IReadOnlyList<StandaloneExpenseContract> Expenses);
