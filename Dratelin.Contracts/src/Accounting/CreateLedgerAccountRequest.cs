/*
 * Carries the code, name, type and currency strings supplied to create a ledger account.
 */
namespace Dratelin.Contracts.Accounting;

public sealed record CreateLedgerAccountRequest(
    string AccountCode,
    string AccountNameAr,
    string AccountType,
    string Currency);
