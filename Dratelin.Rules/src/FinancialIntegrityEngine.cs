/*
 * Declares immutable result records for trial balance figures and for merchant payment and unit
 * conversion checks, with every money amount held as a whole number of minor units.
 */
namespace Dratelin.Rules;

public readonly record struct CalculatedTrialBalanceRow(
    Guid AccountId,
    string AccountCode,
    string AccountNameAr,
    string AccountType,
    long TotalDebitMinor,
    long TotalCreditMinor,
    long NetDebitMinor,
    long NetCreditMinor);

/// <summary>
/// IsBalanced is a stored field, not computed here from the two grand totals.
/// </summary>
public readonly record struct CalculatedTrialBalance(
    IReadOnlyList<CalculatedTrialBalanceRow> Rows,
    long GrandTotalDebitMinor,
    long GrandTotalCreditMinor,
    bool IsBalanced);

public readonly record struct MerchantPaymentValidationResult(
    bool IsValid,
    string? ErrorMessageAr,
    string? ErrorCode);

public readonly record struct UnitConversionValidationResult(
    bool IsValid,
    string? ErrorMessageAr,
    string? ErrorCode);
