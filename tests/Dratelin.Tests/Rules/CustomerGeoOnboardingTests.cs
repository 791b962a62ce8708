/*
 * Unit tests for customer-facing rules: choosing a pricing country from phone, IP, clock and VPN
 * signals; the price-row fallback chain; the redacted repair-tracking view; snapshot JSON
 * scrubbing; tracking-grant checks; onboarding code and link formats; and phone and IMEI
 * normalisation. Most tests are theories whose rows each trace one decision path through a single
 * static rule, comparing full records or tuples. Phone and passcode inputs deliberately mix
 * Arabic-Indic digits, spaces and separators to show that normalisation comes before validation.
 */
using Dratelin.Rules;
using Xunit;

namespace Dratelin.Tests.Rules;

public sealed class CustomerGeoOnboardingTests
{
    /// <summary>
    /// A verified phone country wins over every other signal. Some reasons depend on more than the
    /// ASN flag: a flagged ASN with a Cairo clock still confirms EG, while the second 185.x row is
    /// blocked as VPN with the flag false. Loopback and private addresses fall back to the client
    /// time zone, then to EG.
    /// </summary>
    [Theory]
    [InlineData("sa", null, "EG", false, null, null, "SA", "SA", false, "VERIFIED_SIM_LOCK")]
    [InlineData(null, "41.33.1.1", "eg", false, "Africa/Cairo", 120, "EG", "EG", false, "CONFIRMED_EG_RESIDENTIAL")]
    [InlineData(null, "41.33.1.1", "EG", false, "Asia/Riyadh", 180, "SA", "SA", true, "EG_VPN_SPOOF_CLIENT_MISMATCH_TO_SAR")]
    [InlineData(null, "41.33.1.1", "EG", true, "africa/cairo", 120, "EG", "EG", false, "CONFIRMED_EG_RESIDENTIAL")]
    [InlineData(null, "185.220.101.5", "EG", false, null, null, "GLOBAL", "SA", true, "EG_VPN_ASN_BLOCKED_TO_SAR")]
    [InlineData(null, "95.1.1.1", "SA", false, "Africa/Cairo", 120, "SA", "SA", false, "SAUDI_IP_RESOLVED_SAR")]
    [InlineData(null, "145.1.1.1", "NL", false, "Africa/Cairo", 120, "EG", "EG", true, "EG_USER_BEHIND_FOREIGN_VPN_RESTORED")]
    [InlineData(null, "127.0.0.1", null, false, "Asia/Riyadh", null, "SA", "SA", false, "LOOPBACK_CLIENT_SA")]
    [InlineData(null, "", "XX", false, "Europe/Berlin", 60, "GLOBAL", "SA", false, "LOOPBACK_NON_EG_TZ_TO_SAR")]
    [InlineData(null, "10.0.0.5", null, false, null, null, "EG", "EG", false, "LOOPBACK_DEV_DEFAULT_EG")]
    [InlineData(null, "8.8.8.8", "US", false, "America/New_York", -300, "US", "SA", false, "NON_EG_COUNTRY_RESOLVED_SAR")]
    [InlineData(null, "8.8.8.8", null, false, null, null, "GLOBAL", "EG", false, "NON_EG_COUNTRY_RESOLVED_SAR")]
    public void PricingCountryFollowsVerifiedPhoneThenIpClockAndVpnSignals(
        string? verifiedPhone, string? ip, string? ipCountry, bool datacenterAsn, string? timeZone, int? winterOffset,
        string country, string phonePrefill, bool vpn, string reason)
    {
        var resolution = GeoPricingAndVpnDetectionRules.Evaluate(new GeoSignalsInput(
            IpAddress: ip, IpCountryCode: ipCountry, IsDatacenterOrVpnAsn: datacenterAsn, ClientIanaTimeZone: timeZone,
            ClientWinterUtcOffsetMinutes: winterOffset, VerifiedPhoneCountryCode: verifiedPhone));

        // Any resolved country other than EG, including US and GLOBAL, prices in SAR. The phone
        // prefill is asserted separately because it can differ from the country.
        Assert.Equal(
            new GeoPricingResolution(country, country, phonePrefill, country == "EG" ? "EGP" : "SAR", country == "EG" ? "ج.م" : "ر.س", vpn, reason),
            resolution);
    }

    [Theory]
    [InlineData(" eg ", "EG")]
    [InlineData("SA", "SA,GLOBAL")]
    [InlineData("T1", "GLOBAL,SA")]
    [InlineData("de", "DE,GLOBAL,SA")]
    public void PriceLookupChainFallsBackToGlobalAndSaudiRows(string country, string chain)
    {
        // The code is trimmed and uppercased. EG has no fallback, SA falls back to GLOBAL, an
        // unrecognised code such as T1 goes straight to GLOBAL then SA, and other countries try
        // themselves first.
        Assert.Equal(chain, string.Join(',', GeoPricingAndVpnDetectionRules.BuildPriceLookupChain(country)));
    }

    [Fact]
    public void TrackingViewCopiesOnlyCustomerFacingLinesAndNeverShowsNegativeBalance()
    {
        // Subtotal is 1 × 15000 + 2 × 2500 = 20000. After the 5000 advance, 15000 is outstanding.
        CustomerFacingQuoteItem[] items = [new("شاشة", 1, 15000), new("أجرة", 2, 2500)];

        var view = CustomerPortalAndMessagingRules.RedactRepairOrderForCustomer(
            Guid.Empty, "RO-1", "أحمد", "Apple", "iPhone 13", "كسر", "قيد الإصلاح", DateTime.UnixEpoch, null, "ملاحظة", null, items, 5000, "EGP");

        Assert.Equal(("Apple iPhone 13", 20000L, 5000L, 15000L), (view.DeviceSummary, view.QuoteSubtotalMinor, view.AdvancePaymentMinor, view.OutstandingBalanceMinor));
        Assert.Equal(items, view.QuotationItems);
        // The view holds equal but separate item instances, not the caller's objects.
        Assert.NotSame(items[0], view.QuotationItems[0]);

        // An empty brand leaves just the model as the summary. Null items give a subtotal of 0,
        // and an advance of 25000 against it is clamped to 0 outstanding rather than going
        // negative.
        var overpaid = CustomerPortalAndMessagingRules.RedactRepairOrderForCustomer(
            Guid.Empty, "RO-1", "أحمد", "", "Galaxy", "", "", DateTime.UnixEpoch, null, null, null, null, 25000, "EGP");
        Assert.Equal(("Galaxy", 0L, 0L), (overpaid.DeviceSummary, overpaid.QuoteSubtotalMinor, overpaid.OutstandingBalanceMinor));
    }

    [Fact]
    public void DocumentSnapshotLosesSecretsCostsAndPinsAtAnyDepth()
    {
        const string raw = """{"customerName":"أحمد","devicePasscode":"1234","lines":[{"desc":"شاشة","unitCost":10,"partsCostMinor":5}],"technicianPin":"9","pinned":true}""";

        // Passcode, cost and PIN keys are removed inside nested arrays too, but "pinned" stays, so
        // matching is not a bare "pin" substring. A JSON null becomes an empty object.
        Assert.Equal("""{"customerName":"أحمد","lines":[{"desc":"شاشة"}],"pinned":true}""", RepairFinanceRules.ScrubDocumentSnapshotJson(raw));
        Assert.Equal("{}", RepairFinanceRules.ScrubDocumentSnapshotJson("null"));
    }

    [Theory]
    [InlineData(true, 1, 1, 0, null)]
    [InlineData(false, 1, 1, 0, "GRANT_NOT_FOUND")]
    [InlineData(true, 3, -1, 0, "GRANT_REVOKED")]
    [InlineData(true, 2, 1, 0, "GRANT_CONSUMED")]
    [InlineData(true, 1, 0, 0, "GRANT_EXPIRED")]
    [InlineData(true, 1, 1, 50, "GRANT_MAX_USES_EXCEEDED")]
    [InlineData(true, 1, 1, -1, "GRANT_ORDER_MISMATCH")]
    public void TrackingGrantMustBeActiveUnexpiredUnderQuotaAndForTheOrder(bool exists, int status, int expiresInHours, int uses, string? code)
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var order = Guid.NewGuid();

        // A uses value of −1 means zero uses against a different random order id. A uses value of
        // 0 passes Guid.Empty as the requested order, and the first row still passes with it.
        // Expiry exactly at now counts as expired, and 50 uses reach the default maximum.
        var result = CustomerPortalAndMessagingRules.ValidateTrackingGrant(
            exists, status, now.AddHours(expiresInHours), Math.Max(0, uses), CustomerPortalAndMessagingRules.DefaultMaxTrackingUses,
            uses == -1 ? Guid.NewGuid() : order, uses == 0 ? Guid.Empty : order, now);

        Assert.Equal((code is null, code), (result.IsValid, result.ErrorCode));
    }

    [Fact]
    public void OnboardingPasscodesAndInvitesUseTheUnambiguousAlphabet()
    {
        // The alphabet leaves out I, O, 0 and 1. Passcodes are two uppercase groups of four, and
        // invite tokens are 14 lowercase characters after "rc_".
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", ZeroCostOnboardingRules.GenerateOneTimeTemporaryPasscode());
        Assert.Matches("^rc_[a-hj-np-z2-9]{14}$", ZeroCostOnboardingRules.GenerateShortInviteToken());
        // Normalising trims, drops the hyphen, uppercases and turns Arabic-Indic digits into
        // ASCII.
        Assert.Equal("ABCD2345", ZeroCostOnboardingRules.NormalizeTemporaryPasscode(" abcd-٢٣٤٥ "));
        Assert.Equal("ABCD-2345", ZeroCostOnboardingRules.FormatTemporaryPasscodeCanonical("abcd 2345"));
        // The canonical hyphen only appears once there are enough characters, so three characters
        // stay unsplit.
        Assert.Equal("ABC", ZeroCostOnboardingRules.FormatTemporaryPasscodeCanonical("a-b-c"));
        // The token is trimmed, and its slash is percent-encoded before it goes into the path.
        Assert.Equal("https://dratelin.cloud/invite/rc_ab%2Fc", ZeroCostOnboardingRules.BuildActivationUrl(" rc_ab/c "));
        // The number keeps only its digits, the text is URL-encoded with %20 for spaces, and a
        // null number gives a link with no recipient.
        Assert.Equal("https://wa.me/201012345678?text=Hi%20there", ZeroCostOnboardingRules.BuildWhatsAppDeepLink("+20 101 234 5678", "Hi there"));
        Assert.Equal("https://wa.me/?text=Hi", ZeroCostOnboardingRules.BuildWhatsAppDeepLink(null, "Hi"));
    }

    /// <summary>
    /// A 966 or 00966 prefix overrides an EG hint. A national 05… number uses the SA hint.
    /// Non-EG/SA codes, letters and an EG 013 prefix are invalid. On failure the country falls back
    /// to the uppercased hint and the E.164 value is empty.
    /// </summary>
    [Theory]
    [InlineData("+20 10 1234 5678", null, true, "EG", "+201012345678")]
    [InlineData("٠٥١٢-٣٤٥-٦٧٨", "SA", true, "SA", "+966512345678")]
    [InlineData("00966512345678", "EG", true, "SA", "+966512345678")]
    [InlineData("966512345678", "EG", true, "SA", "+966512345678")]
    [InlineData("+1 202 555 0100", "EG", false, "EG", "")]
    [InlineData("0101234567a", "EG", false, "EG", "")]
    [InlineData("01312345678", "EG", false, "EG", "")]
    [InlineData("", "sa", false, "SA", "")]
    public void SignInMobileNormalisesToE164ForEgyptOrSaudiArabia(string raw, string? country, bool valid, string resolvedCountry, string e164)
    {
        var result = CustomerAndDeviceNormalizationRules.NormalizeAndValidateAuthMobileE164(raw, country);

        Assert.Equal((valid, resolvedCountry, e164), (result.IsValid, result.CountryCode, result.PhoneE164));
        Assert.Equal(valid, result.ValidationErrorAr is null);
        if (valid)
        {
            // National display is "0" plus the digits after the country code: +20 spans 3
            // characters and +966 spans 4.
            Assert.Equal("0" + e164[(resolvedCountry == "EG" ? 3 : 4)..], result.NationalDisplay);
        }
    }

    [Theory]
    [InlineData("+20 1012345678", "EG", true, "01012345678")]
    [InlineData("00966 512345678", "sa", true, "0512345678")]
    [InlineData("201012345678", "EG", true, "01012345678")]
    [InlineData("0223456789", "eg-landline", true, "0223456789")]
    [InlineData("0101234567x", "EG", false, "")]
    [InlineData("12345", "EG", false, "12345")]
    public void ContactPhoneStripsCountryCodeAndChecksProfileLength(string raw, string profileCode, bool valid, string normalized)
    {
        var profile = CustomerAndDeviceNormalizationRules.ResolvePhoneProfile(profileCode);

        // Country prefixes are replaced by a leading 0, and the eg-landline profile accepts a 02…
        // number. A letter empties the result, but a too-short digit string is kept while still
        // invalid.
        var result = CustomerAndDeviceNormalizationRules.NormalizeAndValidatePhone(raw, profile);

        Assert.Equal((valid, normalized), (result.IsValid, result.NormalizedValue));
        // The profile keeps the requested code, uppercased, even for the landline variant.
        Assert.Equal(profileCode.ToUpperInvariant(), profile.ProfileCode);
    }

    [Theory]
    [InlineData("٣٥-٢٠٩٩٠٠-١٧٦١٤٨-١", true, "352099001761481")]
    [InlineData(" ", true, null)]
    [InlineData("35209900176148A", false, null)]
    [InlineData("1234567890123", false, "1234567890123")]
    public void ImeiKeepsFourteenToSeventeenDigits(string raw, bool valid, string? digits)
    {
        // Arabic-Indic digits and hyphens are normalised to 15 ASCII digits. Blank input is valid
        // with no value, a letter gives invalid with no value, and 13 digits stay normalised but
        // fail the length rule.
        var (isValid, _, normalized, error) = CustomerAndDeviceNormalizationRules.NormalizeAndValidateImei(raw);

        Assert.Equal((valid, digits), (isValid, normalized));
        Assert.Equal(valid, error is null);
    }

    [Fact]
    public void MaskedMobileKeepsFivePrefixAndThreeSuffixCharacters()
    {
        // +201012345678 has 13 characters: the first 5 and last 3 stay, and the middle 5 become
        // asterisks.
        Assert.Equal("+2010*****678", CustomerAndDeviceNormalizationRules.MaskPhoneE164ForDisplay("+201012345678"));
    }
}
