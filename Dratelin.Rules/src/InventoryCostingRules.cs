namespace Dratelin.Rules;

/// <summary>
/// Deterministic inventory costing, stock, and count-variance rules.
/// </summary>
/// <remarks>
/// The weighted-average result is rounded before it is used for storage or valuation.
/// </remarks>
public static class InventoryCostingRules
{
    /// <summary>
    /// Maximum decimal places retained in a stored moving-average unit cost.
    /// </summary>
    public const int MovingAverageScale = 6;

    /// <summary>
    /// Rounds a moving-average cost to the required six decimal places using midpoint-away-from-zero.
    /// </summary>
    public static decimal RoundMovingAverage(decimal unitCostMinorDecimal)
    {
        // Six places keeps sub-minor-unit precision, so repeated receipts do not drift; 12.3456785
        // stores as 12.345679.
        return decimal.Round(unitCostMinorDecimal, MovingAverageScale, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts a major-unit decimal value to a decimal minor-unit value rounded to the moving-average scale.
    /// </summary>
    public static decimal MinorDecimalFromMajor(decimal majorAmount, int minorUnitScale)
    {
        // Pow10 only covers 0 to 4, so scales outside that range are rejected here before the
        // lookup throws.
        if (minorUnitScale is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(minorUnitScale), "Minor unit scale must be between 0 and 4.");

        // With scale 2, 1.234567 major becomes 123.4567 minor before the six-place rounding.
        var factor = Pow10(minorUnitScale);
        return RoundMovingAverage(majorAmount * factor);
    }

    /// <summary>
    /// Converts a stored decimal minor-unit average back to a display/calculation decimal major unit.
    /// </summary>
    public static decimal MajorDecimalFromMinorDecimal(decimal unitCostMinorDecimal, int minorUnitScale)
    {
        if (minorUnitScale is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(minorUnitScale), "Minor unit scale must be between 0 and 4.");

        var factor = Pow10(minorUnitScale);
        // Keeps at least four more places than the scale, so 123.4567 minor at scale 2 returns
        // 1.234567 instead of losing digits.
        return decimal.Round(unitCostMinorDecimal / factor, Math.Max(MovingAverageScale, minorUnitScale + 4), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Computes the new weighted moving-average cost on receipt and rounds it before storage.
    /// </summary>
    public static decimal ComputeMovingAverageOnReceipt(
        int currentOnHandQuantity,
        decimal currentAverageCostMinor,
        int receivedQuantity,
        decimal receivedUnitCostMinor)
    {
        if (receivedQuantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(receivedQuantity), "Received quantity must be positive.");
        if (receivedUnitCostMinor < 0m)
            throw new ArgumentOutOfRangeException(nameof(receivedUnitCostMinor), "Received unit cost cannot be negative.");
        if (currentAverageCostMinor < 0m)
            throw new ArgumentOutOfRangeException(nameof(currentAverageCostMinor), "Current average cost cannot be negative.");

        // With no stock or negative stock the old average has no weight, so the receipt cost
        // becomes the average on its own.
        if (currentOnHandQuantity <= 0)
            return RoundMovingAverage(receivedUnitCostMinor);

        // Decimal arithmetic avoids int overflow on the sum and on quantity times cost.
        var newQuantity = (decimal)currentOnHandQuantity + receivedQuantity;
        var weightedTotal = ((decimal)currentOnHandQuantity * currentAverageCostMinor)
            + ((decimal)receivedQuantity * receivedUnitCostMinor);

        // Holding 10 at 100 and receiving 5 at 130 gives 1650 / 15 = 110.
        return RoundMovingAverage(weightedTotal / newQuantity);
    }

    /// <summary>
    /// Computes stored immutable movement cost from a movement quantity and rounded average unit cost.
    /// Return movements keep a positive magnitude; the movement type supplies its own sign.
    /// </summary>
    public static long ComputeTotalMovementCostMinor(int quantity, decimal unitCostMinorDecimal)
    {
        // A zero quantity returns before the cost check, so a negative cost is not rejected in
        // that case.
        if (quantity == 0)
            return 0L;
        if (unitCostMinorDecimal < 0m)
            throw new ArgumentOutOfRangeException(nameof(unitCostMinorDecimal), "Unit cost cannot be negative.");

        // The long cast before Abs keeps int.MinValue from overflowing; 3 units at 33.5 round to
        // 101.
        var total = decimal.Round((decimal)Math.Abs((long)quantity) * unitCostMinorDecimal, 0, MidpointRounding.AwayFromZero);
        return (long)total;
    }

    /// <summary>
    /// On-hand is authoritative; active reservations reduce available sell quantity.
    /// </summary>
    public static int ComputeAvailableQuantity(int onHandQuantity, int activeReservedQuantity)
    {
        // The result may be negative when reservations exceed on-hand; checked throws only on int
        // overflow.
        return checked(onHandQuantity - activeReservedQuantity);
    }

    /// <summary>
    /// Low-stock is based on available quantity and disabled when no reorder point is configured.
    /// </summary>
    public static bool IsLowStock(int onHandQuantity, int activeReservedQuantity, int reorderPoint)
    {
        // A negative reorder point switches the warning off; zero still warns once available stock
        // reaches zero or less.
        return reorderPoint >= 0
            && ComputeAvailableQuantity(onHandQuantity, activeReservedQuantity) <= reorderPoint;
    }

    /// <summary>
    /// A count variance is counted quantity minus the exact system on-hand captured at explicit approval.
    /// Never recalculate it later from the current stock balance.
    /// </summary>
    public static int ComputeCountVariance(int systemOnHandAtApproval, int countedQuantity)
    {
        return checked(countedQuantity - systemOnHandAtApproval);
    }

    /// <summary>
    /// Computes estimated per-unit gross profit using the sale price and optional authorized wholesale cost.
    /// Both values are null when no wholesale cost has been authorized; the percentage is also null
    /// when the sale price is not positive.
    /// </summary>
    public static (long? MarginMinor, decimal? MarginPercent) ComputeAuthorizedUnitMargin(
        long salePriceMinor,
        decimal? authorizedUnitCostMinorDecimal)
    {
        if (authorizedUnitCostMinorDecimal is null)
            return (null, null);

        // Cost is rounded to whole minor units first, so 4999.5 becomes 5000 before the
        // subtraction.
        var authorizedCostMinor = (long)decimal.Round(authorizedUnitCostMinorDecimal.Value, 0, MidpointRounding.AwayFromZero);
        var marginMinor = checked(salePriceMinor - authorizedCostMinor);
        // Price 8000 and cost 6000 give a margin of 2000 and 25.00 percent.
        decimal? marginPercent = salePriceMinor <= 0
            ? null
            : decimal.Round((decimal)marginMinor / salePriceMinor * 100m, 2, MidpointRounding.AwayFromZero);

        return (marginMinor, marginPercent);
    }

    private static decimal Pow10(int exponent) => exponent switch
    {
        0 => 1m,
        1 => 10m,
        2 => 100m,
        3 => 1_000m,
        4 => 10_000m,
        _ => throw new ArgumentOutOfRangeException(nameof(exponent)),
    };
}
