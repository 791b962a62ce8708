/*
 * Describes one indexed ledger line, naming its account by both id and code, with debit and credit
 * held as long integers.
 */
namespace Dratelin.Contracts.Accounting;

public sealed record LedgerLineDto(
    Guid Id,
    int LineIndex,
    Guid AccountId,
    string AccountCode,
    string AccountNameAr,
    long DebitMinor,
    long CreditMinor,
    string DescriptionAr);
