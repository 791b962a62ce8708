/*
 * Declares two immutable records that carry receipt data: line items priced in whole minor units,
 * and an input bundling header, customer, items, total and optional print details.
 */
namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Quantity is a decimal and can be fractional; nothing here checks that TotalPriceMinor equals
/// Quantity times UnitPriceMinor.
/// </summary>
public sealed record EscPosReceiptLineItem(
    string DescriptionAr,
    decimal Quantity,
    long UnitPriceMinor,
    long TotalPriceMinor);

public sealed record EscPosReceiptInput(
    string CenterName,
    string BranchName,
    string DocumentNumber,
    string DocumentKindAr,
    string CustomerName,
    string CustomerPhone,
    IReadOnlyList<EscPosReceiptLineItem> Items,
    long TotalAmountMinor,
    string CurrencyCode = "EGP",
    int MinorUnitScale = 2,
    DateTimeOffset? IssuedAtUtc = null,
    string? VerificationCode = null,
    bool IsReprint = false,
    int ReprintCount = 0,
    byte[]? LogoBytes = null,
    string? CloudBaseUrl = null);
