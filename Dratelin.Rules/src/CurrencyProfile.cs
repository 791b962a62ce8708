/*
 * Validated currency settings that stamp Money values with one code and scale: a code of three
 * characters after trimming, and 0–4 decimal places. The constructor trims and upper-cases the
 * code, so " egp " becomes "EGP", and defaults to EGP with two minor digits. CreateMinor accepts
 * any sign, while CreateNonNegativeMovementMinor throws ArgumentOutOfRangeException on negatives.
 * FromMajorHalfUp passes a major amount to Money.FromMajor with this code and scale.
 */
namespace Dratelin.Rules;

public sealed record CurrencyProfile
{
    public string CurrencyCode { get; }
    public int MinorUnitScale { get; }

    public CurrencyProfile(string currencyCode = "EGP", int minorUnitScale = 2)
    {
        if (string.IsNullOrWhiteSpace(currencyCode) || currencyCode.Trim().Length != 3)
        {
            throw new ArgumentException("Currency code must be a 3-letter ISO-4217 code.", nameof(currencyCode));
        }

        if (minorUnitScale is < 0 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(minorUnitScale), "Minor unit scale must be between 0 and 4.");
        }

        CurrencyCode = currencyCode.Trim().ToUpperInvariant();
        MinorUnitScale = minorUnitScale;
    }

    public Money CreateMinor(long minorUnits) => new(minorUnits, CurrencyCode, MinorUnitScale);

    public Money CreateNonNegativeMovementMinor(long minorUnits)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minorUnits);
        return new Money(minorUnits, CurrencyCode, MinorUnitScale);
    }

    public Money FromMajorHalfUp(decimal majorAmount) => Money.FromMajor(majorAmount, CurrencyCode, MinorUnitScale);
}
