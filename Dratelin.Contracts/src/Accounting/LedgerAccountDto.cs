/*
 * Describes one ledger account, including whether it is active; its creation time is carried as a
 * string.
 */
namespace Dratelin.Contracts.Accounting;

public sealed record LedgerAccountDto(
    Guid Id,
    string AccountCode,
    string AccountNameAr,
    string AccountType,
    string Currency,
    bool IsActive,
    string CreatedAtUtc);
