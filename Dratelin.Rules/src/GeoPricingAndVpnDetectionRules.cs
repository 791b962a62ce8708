using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Dratelin.Rules;

/// <summary>
/// Immutable geo, telemetry, and ASN hints evaluated during pricing currency resolution.
/// Every property maps to a concrete edge, header, or browser API signal.
/// </summary>
/// <param name="IpAddress">
/// Public visitor IP as observed by edge (nginx real_ip). Empty or loopback triggers dev-safe logic.
/// </param>
/// <param name="IpCountryCode">
/// 2-letter ISO country from edge GeoIP (MaxMind-style). <c>XX</c> or <c>T1</c> means unknown.
/// </param>
/// <param name="IsDatacenterOrVpnAsn">
/// True when ASN / datacenter / anonymous-proxy flags from commercial feeds indicate VPN or DC IP.
/// </param>
/// <param name="HasProxyOrTunnelHeaders">
/// True when <c>Via</c>, <c>DNT</c> / tunnel headers, or similar suggest relay (non-browser origin quality).
/// </param>
/// <param name="ClientIanaTimeZone">
/// IANA zone from <c>Intl.DateTimeFormat().resolvedOptions().timeZone</c> (e.g. <c>Africa/Cairo</c>).
/// </param>
/// <param name="ClientWinterUtcOffsetMinutes">
/// Client UTC offset in minutes for Dec 15 (<see cref="GeoPricingAndVpnDetectionRules.FromJavaScriptTimezoneOffset"/> output).
/// Egypt standard time is typically <c>+120</c> at that instant; Saudi Arabia is always <c>+180</c>.
/// </param>
/// <param name="ClientSummerUtcOffsetMinutes">
/// Client UTC offset in minutes for Jul 15 (<see cref="GeoPricingAndVpnDetectionRules.FromJavaScriptTimezoneOffset"/> output).
/// Saudi Arabia is always <c>+180</c>.
/// </param>
/// <param name="AcceptLanguageHeader">
/// Raw <c>Accept-Language</c> from Blazor circuit; weak supporting evidence only.
/// </param>
/// <param name="VerifiedPhoneCountryCode">
/// Country code captured after OTP success — overrides all geo logic when it is <c>EG</c> or <c>SA</c>.
/// </param>
/// <param name="IsLoopbackOverride">
/// Optional circuit hint: when set, replaces the IP-based loopback / private-network check.
/// </param>
public sealed record GeoSignalsInput(
    string? IpAddress = null,
    string? IpCountryCode = null,
    bool IsDatacenterOrVpnAsn = false,
    bool HasProxyOrTunnelHeaders = false,
    string? ClientIanaTimeZone = null,
    int? ClientWinterUtcOffsetMinutes = null,
    int? ClientSummerUtcOffsetMinutes = null,
    string? AcceptLanguageHeader = null,
    string? VerifiedPhoneCountryCode = null,
    bool? IsLoopbackOverride = null);

/// <summary>
/// Output of <see cref="GeoPricingAndVpnDetectionRules.Evaluate"/> — drives pricing display.
/// </summary>
/// <param name="EffectivePricingCountryCode">Which country node authorizes pricing rows (e.g. <c>EG</c>, <c>SA</c>, or <c>GLOBAL</c>).</param>
/// <param name="DetectedVisitorCountryCode">Visitor country as resolved by the rules.</param>
/// <param name="SuggestedAuthPhoneCountryCode">Country to seed <c>+20 / +966</c> prefix in phone modal.</param>
/// <param name="CurrencyCode">ISO currency code: <c>EGP</c> or <c>SAR</c>.</param>
/// <param name="CurrencyLabelAr">Arabic symbol: <c>ج.م</c> or <c>ر.س</c>.</param>
/// <param name="VpnOrProxySuspected">Suspected VPN / relay / timezone mismatch — show anti-spoof tooltip and wallet benefits.</param>
/// <param name="ResolutionReasonCode">Machine code for audit: <c>CONFIRMED_EG_RESIDENTIAL</c>, <c>EG_VPN_SPOOF_CLIENT_MISMATCH_TO_SAR</c>, etc.</param>
public sealed record GeoPricingResolution(
    string EffectivePricingCountryCode,
    string DetectedVisitorCountryCode,
    string SuggestedAuthPhoneCountryCode,
    string CurrencyCode,
    string CurrencyLabelAr,
    bool VpnOrProxySuspected,
    string ResolutionReasonCode);

/// <summary>
/// Deterministic geo + pricing matrix. Explicit ordered rules only — no generic-framework merge.
/// </summary>
public static class GeoPricingAndVpnDetectionRules
{
    /// <summary>Egypt authoritative country label.</summary>
    public const string CountryEgypt = "EG";

    /// <summary>Saudi Arabia authoritative country label.</summary>
    public const string CountrySaudiArabia = "SA";

    /// <summary>Unknown geography triggers SAR-global override to eliminate arbitrage.</summary>
    public const string CountryGlobalFallback = "GLOBAL";

    /// <summary>ISO-4217 for Egypt corridor.</summary>
    public const string CurrencyEgyptianPound = "EGP";

    /// <summary>ISO-4217 for Saudi / GCC corridor.</summary>
    public const string CurrencySaudiRiyal = "SAR";

    /// <summary>
    /// Converts browser <c>Date#getTimezoneOffset()</c> (negative for UTC+) to signed UTC offset minutes (UTC+120 → 120).
    /// </summary>
    /// <param name="jsTimezoneOffsetMinutes">Value from <c>new Date().getTimezoneOffset()</c>.</param>
    public static int FromJavaScriptTimezoneOffset(int jsTimezoneOffsetMinutes)
        => -jsTimezoneOffsetMinutes;

    /// <summary>
    /// Resolves which currency tier storefront and API responses must use.
    /// A verified <c>EG</c> or <c>SA</c> phone country in <paramref name="input"/> takes precedence over all other signals.
    /// </summary>
    public static GeoPricingResolution Evaluate(GeoSignalsInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        string verifiedPhoneCountry = NormalizeCountryCode(input.VerifiedPhoneCountryCode);
        // Only EG or SA lock pricing. Any other verified code is ignored and geo rules decide.
        if (verifiedPhoneCountry is CountryEgypt or CountrySaudiArabia)
        {
            // A verified phone country always reports no VPN suspicion, whatever the IP or ASN
            // signals say.
            return BuildResolution(verifiedPhoneCountry, verifiedPhoneCountry, verifiedPhoneCountry, false, "VERIFIED_SIM_LOCK");
        }

        string ipCountry = NormalizeCountryCode(input.IpCountryCode);
        string? ianaZone = input.ClientIanaTimeZone?.Trim();
        bool hasZone = !string.IsNullOrWhiteSpace(ianaZone);
        // The zone is trimmed and compared case-insensitively, so "africa/cairo" counts as Egypt.
        bool tzIsEgypt = hasZone && EgyptTimeZones.Contains(ianaZone!);
        bool tzIsSaudi = hasZone && string.Equals(ianaZone, "Asia/Riyadh", StringComparison.OrdinalIgnoreCase);
        // A missing winter offset counts as Cairo, so a browser that reports no offset never
        // triggers the Egypt mismatch branch by itself.
        bool winterOffsetIsCairo = input.ClientWinterUtcOffsetMinutes is null or 120;
        // Saudi needs a winter offset of exactly 180, and a summer offset that is either absent or
        // also 180. A zone that shifts between winter and summer is not treated as Saudi.
        bool winterOffsetIsSaudi = input.ClientWinterUtcOffsetMinutes is 180
            && (input.ClientSummerUtcOffsetMinutes is null or 180);

        // When the override is set, it replaces the IP check completely, including the rule that
        // an empty IP counts as loopback.
        bool isLoopback = input.IsLoopbackOverride ?? IsLoopbackOrPrivateIp(input.IpAddress);
        bool vpnAsnSuspected = input.IsDatacenterOrVpnAsn
            || input.HasProxyOrTunnelHeaders
            || IsKnownVpnOrDatacenterIp(input.IpAddress);

        // The dev path runs only when the IP is loopback or private and GeoIP gave no usable
        // country. A private IP that carries a GeoIP country goes through the normal rules.
        if (isLoopback && string.IsNullOrEmpty(ipCountry))
        {
            if (tzIsSaudi || winterOffsetIsSaudi)
            {
                return BuildResolution(CountrySaudiArabia, CountrySaudiArabia, CountrySaudiArabia, false, "LOOPBACK_CLIENT_SA");
            }

            if (hasZone && !tzIsEgypt)
            {
                return BuildResolution(CountryGlobalFallback, CountryGlobalFallback, CountrySaudiArabia, false, "LOOPBACK_NON_EG_TZ_TO_SAR");
            }

            return BuildResolution(CountryEgypt, CountryEgypt, CountryEgypt, false, "LOOPBACK_DEV_DEFAULT_EG");
        }

        if (string.Equals(ipCountry, CountryEgypt, StringComparison.Ordinal))
        {
            // Clock mismatch is checked before the ASN signal. An Egyptian IP with a foreign clock
            // is downgraded even when no VPN is flagged.
            if ((hasZone && !tzIsEgypt) || !winterOffsetIsCairo)
            {
                // Both outcomes bill in SAR, because only EG maps to EGP. The choice only changes
                // the country node, SA or GLOBAL.
                string foreignBillingTier = (tzIsSaudi || winterOffsetIsSaudi || HasLanguageHint(input.AcceptLanguageHeader, "ar-SA"))
                    ? CountrySaudiArabia
                    : CountryGlobalFallback;
                return BuildResolution(foreignBillingTier, foreignBillingTier, CountrySaudiArabia, true, "EG_VPN_SPOOF_CLIENT_MISMATCH_TO_SAR");
            }

            if (vpnAsnSuspected)
            {
                // This needs an Egypt zone and a winter offset of exactly 120. Unlike the mismatch
                // check above, a missing offset does not count here, so an ASN-flagged visitor
                // with no offset drops to the SAR path.
                bool clientStillPresentsCairoWindow = tzIsEgypt && input.ClientWinterUtcOffsetMinutes == 120
                    && HasLanguageHint(input.AcceptLanguageHeader, "ar-SA") is false;

                if (!clientStillPresentsCairoWindow)
                {
                    string foreignBillingTier = HasLanguageHint(input.AcceptLanguageHeader, "ar-SA")
                        ? CountrySaudiArabia
                        : CountryGlobalFallback;
                    return BuildResolution(
                        foreignBillingTier,
                        foreignBillingTier,
                        CountrySaudiArabia,
                        true,
                        "EG_VPN_ASN_BLOCKED_TO_SAR");
                }
            }

            return BuildResolution(CountryEgypt, CountryEgypt, CountryEgypt, false, "CONFIRMED_EG_RESIDENTIAL");
        }

        if (string.Equals(ipCountry, CountrySaudiArabia, StringComparison.Ordinal))
        {
            // A Saudi IP always yields SAR, whatever the client clock says. The ASN flag is passed
            // through for display only.
            return BuildResolution(CountrySaudiArabia, CountrySaudiArabia, CountrySaudiArabia, vpnAsnSuspected, "SAUDI_IP_RESOLVED_SAR");
        }

        // Restores EGP for a non-GCC IP whose client clock is firmly Cairo (Egypt zone and winter
        // offset exactly 120). Unlike every other non-EG branch, this one sets the suspicion flag
        // while still returning EG.
        if (!IsGccCountry(ipCountry) && tzIsEgypt && input.ClientWinterUtcOffsetMinutes == 120)
        {
            // A non-empty IP country alone satisfies this witness. With an empty IP country, only
            // an ASN flag or an ar-EG language hint gets past it.
            bool containmentWitnessTriggered = vpnAsnSuspected
                || HasLanguageHint(input.AcceptLanguageHeader, "ar-EG")
                || !string.IsNullOrEmpty(ipCountry);

            if (containmentWitnessTriggered)
            {
                // If the IP country is empty and there is no ASN flag, this is false even when the
                // ar-EG hint passed the witness, so the visitor falls through to the SAR path.
                bool residualForeignExitNode = vpnAsnSuspected
                    || IsCommonForeignVpnExitCountry(ipCountry);
                if (residualForeignExitNode)
                {
                    return BuildResolution(
                        CountryEgypt,
                        CountryEgypt,
                        CountryEgypt,
                        true,
                        "EG_USER_BEHIND_FOREIGN_VPN_RESTORED");
                }
            }
        }

        // With no IP country, Saudi clock evidence gives SA; otherwise GLOBAL. Either way the
        // currency is SAR.
        string effectiveCountry = string.IsNullOrEmpty(ipCountry)
            ? (tzIsSaudi || winterOffsetIsSaudi ? CountrySaudiArabia : CountryGlobalFallback)
            : ipCountry;

        // The phone prefix defaults to +966. It switches to Egypt only when there is no IP
        // country, no Gulf-cluster zone, and the zone is missing or Egyptian, or ar-EG is sent.
        string prefillPhoneCountry = CountrySaudiArabia;
        if (!string.Equals(effectiveCountry, CountrySaudiArabia, StringComparison.Ordinal)
            && !IsGccCountry(effectiveCountry))
        {
            // A null zone becomes an empty string, which is never in the set.
            bool saudiClockWindow = SaudiTimeZones.Contains(ianaZone ?? string.Empty);
            if (!saudiClockWindow
                && string.IsNullOrEmpty(ipCountry)
                && (!hasZone
                    || tzIsEgypt
                    || HasLanguageHint(input.AcceptLanguageHeader, "ar-EG")))
            {
                prefillPhoneCountry = CountryEgypt;
            }
        }

        // Any country other than EG, including GLOBAL or e.g. US, reaches here and is priced in
        // SAR.
        return BuildResolution(effectiveCountry, effectiveCountry, prefillPhoneCountry, vpnAsnSuspected, "NON_EG_COUNTRY_RESOLVED_SAR");
    }

    /// <summary>
    /// Builds ordered country lookup chain for metadata pricing (root-only code; callers pass null sub-region where unknown).
    /// </summary>
    public static IReadOnlyList<string> BuildPriceLookupChain(string effectivePricingCountryCode)
    {
        string normalized = NormalizeCountryCode(effectivePricingCountryCode);
        if (string.Equals(normalized, CountryEgypt, StringComparison.Ordinal))
        {
            return [CountryEgypt];
        }

        if (string.Equals(normalized, CountrySaudiArabia, StringComparison.Ordinal))
        {
            // SA falls back to GLOBAL rows. EG has no fallback, so a missing EG price row is not
            // filled from another node.
            return [CountrySaudiArabia, CountryGlobalFallback];
        }

        if (string.IsNullOrEmpty(normalized) || string.Equals(normalized, CountryGlobalFallback, StringComparison.Ordinal))
        {
            return [CountryGlobalFallback, CountrySaudiArabia];
        }

        // An unlisted country tries its own rows first, then GLOBAL, then SA; e.g. DE → [DE,
        // GLOBAL, SA].
        return [normalized, CountryGlobalFallback, CountrySaudiArabia];
    }

    /// <summary>
    /// Normalizes arbitrary country strings to an upper-case 2-letter code, <c>GLOBAL</c>, or empty.
    /// </summary>
    public static string NormalizeCountryCode(string? rawCode)
    {
        if (string.IsNullOrWhiteSpace(rawCode))
        {
            return string.Empty;
        }

        // Input is trimmed and upper-cased first, so " eg " becomes EG and "global" becomes
        // GLOBAL.
        string normalized = rawCode.Trim().ToUpperInvariant();
        if (string.Equals(normalized, CountryGlobalFallback, StringComparison.Ordinal))
        {
            return CountryGlobalFallback;
        }

        // Only two ASCII upper-case letters pass. Digits, three-letter codes and longer names all
        // normalize to empty.
        if (normalized.Length == 2 && char.IsAsciiLetterUpper(normalized[0]) && char.IsAsciiLetterUpper(normalized[1]))
        {
            // Unknown-country placeholders map to empty, so callers treat them like a missing
            // GeoIP country.
            if (normalized is "XX" or "T1")
            {
                return string.Empty;
            }

            return normalized;
        }

        return string.Empty;
    }

    /// <summary>
    /// True for empty input, loopback, and RFC1918 IPv4 ranges used during local Kestrel / YARP development.
    /// </summary>
    public static bool IsLoopbackOrPrivateIp(string? ipString)
    {
        // An empty IP is treated as local, which sends the visitor into the loopback dev rules
        // when there is no IP country.
        if (string.IsNullOrWhiteSpace(ipString))
        {
            return true;
        }

        if (!IPAddress.TryParse(ipString.Trim(), out IPAddress? address))
        {
            // A non-empty but unparseable IP is treated as public.
            return false;
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] octets = address.GetAddressBytes();
            return octets[0] == 10
                || (octets[0] == 172 && octets[1] is >= 16 and <= 31)
                || (octets[0] == 192 && octets[1] == 168)
                || octets[0] == 127;
        }

        // IPv6 addresses other than loopback are never considered private here.
        return false;
    }

    /// <summary>
    /// Coarse IPv4 container: datacenter / residential-VPN blocks that should not drive EGP pricing without other witness.
    /// </summary>
    public static bool IsKnownVpnOrDatacenterIp(string? ipString)
    {
        if (string.IsNullOrWhiteSpace(ipString) || !IPAddress.TryParse(ipString.Trim(), out IPAddress? address))
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        // Only IPv4, or IPv4 mapped inside IPv6, can match the range table. Native IPv6 always
        // returns false.
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        byte[] octets = address.GetAddressBytes();
        uint ipValue = ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | octets[3];

        foreach ((uint Network, uint Mask) block in KnownVpnAndDatacenterIpv4Ranges)
        {
            if ((ipValue & block.Mask) == block.Network)
            {
                return true;
            }
        }

        return false;
    }

    private static GeoPricingResolution BuildResolution(
        string effectiveCountry,
        string visitorCountry,
        string suggestedPhoneCountry,
        bool vpnSuspected,
        string reasonCode)
    {
        // Only an exact EG yields EGP and the Egyptian label; every other value, including GLOBAL
        // and empty, yields SAR.
        bool isEgypt = string.Equals(effectiveCountry, CountryEgypt, StringComparison.Ordinal);
        return new GeoPricingResolution(
            effectiveCountry,
            visitorCountry,
            suggestedPhoneCountry,
            isEgypt ? CurrencyEgyptianPound : CurrencySaudiRiyal,
            isEgypt ? "ج.م" : "ر.س",
            vpnSuspected,
            reasonCode);
    }

    private static bool IsGccCountry(string code) => code is CountrySaudiArabia or "AE" or "KW" or "QA" or "BH" or "OM";

    private static bool IsCommonForeignVpnExitCountry(string code) =>
        code is "NL" or "US" or "DE" or "SE" or "IE" or "GB" or "FR" or "CH" or "RO" or "SG" or "CA" or "FI";

    /// <summary>
    /// This is a case-insensitive substring match, so "fr, ar-SA;q=0.5" still matches ar-SA
    /// regardless of its q-weight.
    /// </summary>
    private static bool HasLanguageHint(string? acceptLanguage, string token)
        => !string.IsNullOrWhiteSpace(acceptLanguage) && acceptLanguage.Contains(token, StringComparison.OrdinalIgnoreCase);

    private static readonly HashSet<string> EgyptTimeZones = new(StringComparer.OrdinalIgnoreCase)
    {
        "Africa/Cairo",
        "Egypt",
    };

    private static readonly HashSet<string> SaudiTimeZones = new(StringComparer.OrdinalIgnoreCase)
    {
        "Asia/Riyadh",
        "Asia/Aden",
        "Asia/Kuwait",
        "Asia/Bahrain",
        "Asia/Qatar",
    };

    /// <summary>
    /// Coarse datacenter / residential-VPN ranges frequently used to mask Egypt residency.
    /// </summary>
    private static readonly (uint Network, uint Mask)[] KnownVpnAndDatacenterIpv4Ranges =
    [
        ParseCidr("185.159.156.0", 22),
        ParseCidr("185.220.100.0", 22),
        ParseCidr("146.70.0.0", 16),
        ParseCidr("193.138.218.0", 24),
        ParseCidr("37.120.128.0", 17),
        ParseCidr("89.187.160.0", 19),
        ParseCidr("138.199.0.0", 16),
        ParseCidr("45.83.220.0", 22),
        ParseCidr("104.16.0.0", 12),
        ParseCidr("172.64.0.0", 13),
    ];

    private static (uint Network, uint Mask) ParseCidr(string ipv4, int prefixLength)
    {
        byte[] octets = IPAddress.Parse(ipv4).GetAddressBytes();
        uint ipValue = ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | octets[3];
        // Prefix 0 is special-cased because C# masks a uint shift count to 5 bits, so a shift by
        // 32 would leave MaxValue instead of 0. For example, /22 gives 0xFFFFFC00.
        uint mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        // Host bits in the literal are cleared, so the stored network always equals ipValue & mask
        // in the lookup.
        return (ipValue & mask, mask);
    }
}
