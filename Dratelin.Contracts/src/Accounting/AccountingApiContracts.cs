/*
 * Immutable records that carry trial balance results and merchant account registrations and
 * listings through the accounting API.
 */
namespace Dratelin.Contracts.Accounting;

public sealed record TrialBalanceRowDto(Guid AccountId, string AccountCode, string AccountNameAr, string AccountType, long TotalDebitMinor, long TotalCreditMinor, long NetDebitMinor, long NetCreditMinor);
/// <summary>
/// The caller sets IsBalanced; nothing here checks it against the grand totals.
/// </summary>
public sealed record TrialBalanceDto(string FiscalPeriod, long GrandTotalDebitMinor, long GrandTotalCreditMinor, bool IsBalanced, IReadOnlyList<TrialBalanceRowDto> Rows);
public sealed record MerchantAccountDto(Guid Id, string DisplayNameAr, string ProviderName, string EnvironmentKind, string MerchantIdentifier, bool IsActive, string CreatedAtUtc);
/// <summary>
/// CredentialsPayload is taken in on registration, but MerchantAccountDto has no field that returns
/// it.
/// </summary>
public sealed record RegisterMerchantAccountRequest(string DisplayNameAr, string ProviderName, string EnvironmentKind, string MerchantIdentifier, string CredentialsPayload);
