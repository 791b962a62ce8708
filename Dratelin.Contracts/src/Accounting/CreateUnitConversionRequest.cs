/*
 * Immutable positional record with the input for creating an item's unit conversion.
 */
namespace Dratelin.Contracts.Accounting;

using System;

public sealed record CreateUnitConversionRequest(
    Guid ItemId,
    string UnitNameAr,
    string BaseUnitNameAr,
    decimal Multiplier,
    long? SalePriceMinor
);
