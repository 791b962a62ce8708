namespace Dratelin.Contracts.Identity;

/// <summary>
/// Non-authoritative client geo context sent by the browser.
/// </summary>
public sealed record PublicGeoClientSignalsRequest(
    string? IanaTimeZone,
    int? JsWinterOffsetMinutes,
    int? JsSummerOffsetMinutes,
    string? BrowserLanguage);

/// <summary>Resolved public-site pricing + phone-default context for anonymous auth UX.</summary>
public sealed record PublicGeoResolutionResponse(
    string EffectivePricingCountryCode,
    string DetectedVisitorCountryCode,
    string SuggestedAuthPhoneCountryCode,
    string CurrencyCode,
    string CurrencyLabelAr,
    bool VpnOrProxySuspected,
    bool RequiresPriceRefresh);
