/*
 * One sale line: part, quantity, minor-unit prices, and an optional serial number.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopSaleItemContract(
    Guid PartId,
    string PartCode,
    string PartNameAr,
    decimal Quantity,
    long UnitPriceMinor,
    long TotalPriceMinor,
    string? SerialNumber = null);
