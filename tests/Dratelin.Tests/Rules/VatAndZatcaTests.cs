/*
 * Checks the Saudi e-invoicing helpers: TLV QR building and parsing, VAT number and national
 * address validation, and the split of a VAT-inclusive total. Encode tests decode their own output
 * with TryDecodeTlvQrBase64, so they pin the encoder and decoder together. The inputs use padded
 * text and Arabic-Indic digits to show what normalisation happens before encoding or validating.
 */
using Dratelin.Rules;
using Xunit;

namespace Dratelin.Tests.Rules;

public sealed class VatAndZatcaTests
{
    [Fact]
    public void Phase1QrEncodesTheFiveTagsAndDecodesThemBack()
    {
        // The +3 offset is converted to UTC before it goes into tag 3, as the expected timestamp
        // shows.
        var issuedAt = new DateTimeOffset(2026, 3, 1, 10, 15, 30, TimeSpan.FromHours(3));

        // The padded seller name is trimmed. The VAT number in Arabic-Indic digits with spaces and
        // a dash becomes 15 ASCII digits. Amounts are written with two decimals.
        var base64 = ZatcaTlvAndTaxRules.EncodePhase1QrBase64(" Dratelin ", "٣ ٠٠٠٠-٠٠٠٠٠٠٠٠٠٣", issuedAt, 1150m, 150m);

        // 01 08 "Dratelin" | 02 0F "300000000000003" | 03 14 "2026-03-01T07:15:30Z" | 04 07 "1150.00" | 05 06 "150.00"
        Assert.Equal("AQhEcmF0ZWxpbgIPMzAwMDAwMDAwMDAwMDAzAxQyMDI2LTAzLTAxVDA3OjE1OjMwWgQHMTE1MC4wMAUGMTUwLjAw", base64);
        Assert.True(ZatcaTlvAndTaxRules.TryDecodeTlvQrBase64(base64, out var decoded));
        Assert.Equal(
            new[] { "Dratelin", "300000000000003", "2026-03-01T07:15:30Z", "1150.00", "150.00" },
            new[] { decoded!.SellerName, decoded.VatRegistrationNumber, decoded.InvoiceTimestampIso, decoded.TotalWithVatFormatted, decoded.VatTotalFormatted });
        // A Phase 1 payload has only tags 1 to 5, so the Phase 2 fields decode as null.
        Assert.Null(decoded.XmlInvoiceHashBase64);
        Assert.Null(decoded.EcdsaPublicKeyDer);
        // The genesis previous-hash constant is compared character for character, so any change to
        // it fails here.
        Assert.Equal("NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==", ZatcaTlvAndTaxRules.GenesisPreviousInvoiceHash);
    }

    [Fact]
    public void Phase2QrCarriesTheOptionalTagsSixToNine()
    {
        // After the five base tags come the invoice hash, the signature text, the public key bytes
        // and the certificate signature bytes. The padded hash text is trimmed.
        var base64 = ZatcaTlvAndTaxRules.EncodePhase2QrBase64("Shop", "300000000000003", DateTimeOffset.UnixEpoch, 115m, 15m, " aGFzaA== ", "c2ln", [0x30, 0x59], [0x01]);

        Assert.True(ZatcaTlvAndTaxRules.TryDecodeTlvQrBase64(base64, out var decoded));
        Assert.Equal("aGFzaA==", decoded!.XmlInvoiceHashBase64);
        Assert.Equal("c2ln", decoded.EcdsaSignatureText);
        Assert.Equal(new byte[] { 0x30, 0x59 }, decoded.EcdsaPublicKeyDer);
        Assert.Equal(new byte[] { 0x01 }, decoded.CertificateSignatureBytes);
    }

    [Theory]
    [InlineData("", "مركز مشترك")]
    [InlineData("long", "80-letters")]
    public void SellerNameFallsBackWhenBlankAndIsCutWhenOverTwoHundredBytes(string seller, string expected)
    {
        // 150 copies of a two-byte UTF-8 letter make 300 bytes, over the 200-byte limit. The
        // decoded name comes back as 80 letters (160 bytes). A blank name is replaced by the
        // Arabic fallback.
        var name = seller == "long" ? new string('م', 150) : seller;

        var base64 = ZatcaTlvAndTaxRules.EncodePhase1QrBase64(name, "300000000000003", DateTimeOffset.UnixEpoch, 1m, 0m);

        Assert.True(ZatcaTlvAndTaxRules.TryDecodeTlvQrBase64(base64, out var decoded));
        Assert.Equal(expected == "80-letters" ? new string('م', 80) : expected, decoded!.SellerName);
    }

    [Fact]
    public void SellerNameOf129BytesDecodesBackFromItsSingleByteLength()
    {
        // 129 bytes puts the length above 127, so the length byte has its high bit set; the decode
        // must still return the whole name.
        var name = new string('a', 129);

        var base64 = ZatcaTlvAndTaxRules.EncodePhase1QrBase64(name, "300000000000003", DateTimeOffset.UnixEpoch, 1m, 0m);

        Assert.True(ZatcaTlvAndTaxRules.TryDecodeTlvQrBase64(base64, out var decoded));
        Assert.Equal(name, decoded!.SellerName);
    }

    [Fact]
    public void EncodingRefusesAnInvalidVatNumber()
    {
        // A VAT number that fails validation makes the encoder throw instead of writing a QR.
        Assert.Throws<ArgumentException>(() => ZatcaTlvAndTaxRules.EncodePhase1QrBase64("S", "123", DateTimeOffset.UnixEpoch, 1m, 0m));
    }

    [Theory]
    [InlineData("AYEDYWJjAg8zMDAwMDAwMDAwMDAwMDMDAXgEATEFATA=", true, "abc")] // tag 1 in the 0x81 long length form
    [InlineData("not base64!", false, null)]
    [InlineData("AQVhYg==", false, null)]                                   // length runs past the end
    [InlineData("AAFh", false, null)]                                       // tag 0
    [InlineData("AQFhAgExAwF4BAEx", false, null)]                           // tag 5 missing
    public void DecoderAcceptsOnlyCompleteEnvelopes(string payload, bool ok, string? seller)
    {
        Assert.Equal(ok, ZatcaTlvAndTaxRules.TryDecodeTlvQrBase64(payload, out var decoded));
        Assert.Equal(seller, decoded?.SellerName);
    }

    [Theory]
    [InlineData("٣ ٠٠٠٠-٠٠٠٠٠٠٠٠٠٣", true, "300000000000003")]
    [InlineData("200000000000003", false, "200000000000003")]
    [InlineData("30000000000000", false, "30000000000000")]
    [InlineData("3000A0000000003", false, "")]
    [InlineData("  ", false, "")]
    public void SaudiVatNumberMustBeFifteenDigitsFromThreeToThree(string raw, bool valid, string normalized)
    {
        // Valid numbers are 15 digits that start and end with 3. Digit-only input that fails is
        // still returned normalised. Input with a letter, or only blanks, normalises to an empty
        // string. An Arabic error message appears exactly when the number is invalid.
        var result = ZatcaTlvAndTaxRules.ValidateSaudiVatNumber(raw);

        Assert.Equal(valid, result.IsValid);
        Assert.Equal(normalized, result.NormalizedVatNumber);
        Assert.Equal(valid, result.ValidationErrorAr is null);
    }

    [Theory]
    [InlineData("١٢-٣٤", "الملقا", "النخيل", " الرياض ", "12345", true, null)]
    [InlineData("12", "", "", "الرياض", "", false, null)]
    [InlineData("1234", "الملقا", "النخيل", " ", "12345", true, "المدينة")]
    [InlineData("123", "الملقا", "النخيل", "الرياض", "12345", true, "4 أرقام")]
    [InlineData("1234", "الملقا", "النخيل", "الرياض", "1234", true, "5 أرقام")]
    [InlineData("1234", "الملقا", "", "الرياض", "12345", true, "الشارع والحي")]
    public void NationalAddressChecksCityAlwaysAndTheRestOnlyInStrictMode(
        string building, string street, string district, string city, string postal, bool strict, string? errorPart)
    {
        // City is required in both modes: row 2 passes non-strict with other fields empty, while
        // row 3 fails strict on a blank city. Strict mode also wants a 4-digit building number, a
        // 5-digit postal code, and both street and district. The Arabic-Indic building number with
        // a dash normalises to 1234.
        var result = ZatcaTlvAndTaxRules.ValidateNationalAddress(building, street, district, city, postal, strict);

        Assert.Equal(errorPart is null, result.IsValid);
        if (errorPart is null)
        {
            Assert.Equal(city.Trim(), result.NormalizedCityName);
            Assert.Equal(building == "١٢-٣٤" ? "1234" : building, result.NormalizedBuildingNumber);
        }
        else
        {
            Assert.Contains(errorPart, result.ValidationErrorAr);
        }
    }

    [Theory]
    [InlineData(1001, 15, 870, 131)]
    [InlineData(-500, 15, -500, 0)]
    public void InclusiveTotalSplitsIntoRoundedSubtotalAndRemainderVat(long total, decimal rate, long subtotal, long vat)
    {
        // 1001 / 1.15 = 870.43 gives a subtotal of 870, and VAT is the remainder 1001 − 870 = 131,
        // so the parts always add back to the total. A negative total gets no split: the subtotal
        // equals the total and VAT is 0.
        var (sub, vatMinor, inclusive) = ZatcaTlvAndTaxRules.ComputeSaudiVatBreakdownFromInclusiveMinor(total, rate);

        Assert.Equal((subtotal, vat, total), (sub, vatMinor, inclusive));
    }
}
