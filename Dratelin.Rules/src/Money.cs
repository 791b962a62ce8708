/*
 * A currency amount stored as a whole count of minor units, with a currency code and a scale from
 * 0 to 4 decimal places. Arithmetic and comparison require the same code and scale, checked
 * through EnsureCompatible. Conversions to and from major units and all ratio math round half away
 * from zero. Sums and differences use checked arithmetic, so overflow throws.
 */
using System;
using System.Globalization;

namespace Dratelin.Rules;

public readonly record struct Money
{
    public long MinorUnits { get; }
    public string CurrencyCode { get; }

    public int MinorUnitScale { get; }

    /// <summary>
    /// The code is only checked to be three characters after trimming, then stored uppercased. This
    /// makes " usd" and "USD" compatible in EnsureCompatible.
    /// </summary>
    public Money(long minorUnits, string currencyCode, int minorUnitScale = 2)
    {
        if (string.IsNullOrWhiteSpace(currencyCode) || currencyCode.Trim().Length != 3)
        {
            throw new ArgumentException("Currency code must be a 3-letter ISO-4217 code.", nameof(currencyCode));
        }

        if (minorUnitScale is < 0 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(minorUnitScale), "Minor unit scale must be between 0 and 4.");
        }

        MinorUnits = minorUnits;
        CurrencyCode = currencyCode.Trim().ToUpperInvariant();
        MinorUnitScale = minorUnitScale;
    }

    public static Money Zero(string currencyCode, int minorUnitScale = 2)
    {
        return new Money(0L, currencyCode, minorUnitScale);
    }

    public static Money FromMajor(decimal majorAmount, string currencyCode, int minorUnitScale = 2)
    {
        var multiplier = Pow10(minorUnitScale);
        // Example: 12.345 at scale 2 becomes 1234.5, which rounds to 1235 minor units. A scale
        // outside 0 to 4 throws from Pow10 before the constructor runs.
        var scaled = decimal.Round(majorAmount * multiplier, 0, MidpointRounding.AwayFromZero);
        return new Money((long)scaled, currencyCode, minorUnitScale);
    }

    public decimal ToMajor()
    {
        var divisor = Pow10(MinorUnitScale);
        // Decimal division is exact here, so 1235 at scale 2 gives 12.35.
        return MinorUnits / divisor;
    }

    public Money Add(Money other)
    {
        EnsureCompatible(other);
        return new Money(checked(MinorUnits + other.MinorUnits), CurrencyCode, MinorUnitScale);
    }

    public Money Subtract(Money other)
    {
        EnsureCompatible(other);
        return new Money(checked(MinorUnits - other.MinorUnits), CurrencyCode, MinorUnitScale);
    }

    public Money MultiplyRatioHalfUp(decimal ratio)
    {
        // The rounded decimal is cast to long, so a result too large for a long throws. Example:
        // 1001 × 0.5 = 500.5 gives 501, and -500.5 gives -501.
        var scaled = decimal.Round(MinorUnits * ratio, 0, MidpointRounding.AwayFromZero);
        return new Money((long)scaled, CurrencyCode, MinorUnitScale);
    }

    public Money ComputePercentageHalfUp(decimal percent)
    {
        if (percent < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(percent), "Percentage cannot be negative.");
        }

        if (percent == 0m || MinorUnits == 0L)
        {
            return Zero(CurrencyCode, MinorUnitScale);
        }

        // Example: 12.5% of 999 is 124.875, which rounds to 125.
        var ratio = percent / 100m;
        return MultiplyRatioHalfUp(ratio);
    }

    public Money Abs()
    {
        return new Money(Math.Abs(MinorUnits), CurrencyCode, MinorUnitScale);
    }

    public bool IsZero
    {
        get
        {
            return MinorUnits == 0L;
        }
    }

    public bool IsPositive
    {
        get
        {
            return MinorUnits > 0L;
        }
    }

    public bool IsNegative
    {
        get
        {
            return MinorUnits < 0L;
        }
    }

    public static Money Max(Money left, Money right)
    {
        left.EnsureCompatible(right);
        // On a tie, Max and Min both return the left operand.
        return left.MinorUnits >= right.MinorUnits ? left : right;
    }

    public static Money Min(Money left, Money right)
    {
        left.EnsureCompatible(right);
        return left.MinorUnits <= right.MinorUnits ? left : right;
    }

    public string FormatMajorInvariant()
    {
        return FormatMajor(CultureInfo.InvariantCulture);
    }

    public string FormatMajor(IFormatProvider formatProvider)
    {
        ArgumentNullException.ThrowIfNull(formatProvider);
        // The number of decimals printed equals the scale, so 1235 at scale 2 prints as "12.35
        // USD" and scale 0 prints no decimal point.
        var format = MinorUnitScale == 0 ? "0" : $"0.{new string('0', MinorUnitScale)}";
        return $"{ToMajor().ToString(format, formatProvider)} {CurrencyCode}";
    }

    private void EnsureCompatible(Money other)
    {
        // The ordinal comparison works because the constructor has already uppercased both codes.
        if (!string.Equals(CurrencyCode, other.CurrencyCode, StringComparison.Ordinal) || MinorUnitScale != other.MinorUnitScale)
        {
            throw new InvalidOperationException(
                $"Cannot combine money of '{CurrencyCode}' (scale {MinorUnitScale}) with '{other.CurrencyCode}' (scale {other.MinorUnitScale}).");
        }
    }

    private static decimal Pow10(int exponent)
    {
        return exponent switch
        {
            0 => 1m,
            1 => 10m,
            2 => 100m,
            3 => 1000m,
            4 => 10000m,
            _ => throw new ArgumentOutOfRangeException(nameof(exponent))
        };
    }
}
