/*
 * Immutable record holding a country's dialing codes, Arabic name, number placeholder and default
 * currency, scale, time zone and VAT rate.
 */
namespace Dratelin.Rules;

public sealed record AuthMobileCountrySpec(
    string CountryCode,
    string DialCode,
    string CountryCallingDigits,
    string DisplayNameAr,
    string NationalPlaceholder,
    string DefaultCurrencyCode,
    int DefaultMinorUnitScale,
    string DefaultTimeZoneId,
    decimal DefaultVatRatePercent
);
