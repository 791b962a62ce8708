using Dratelin.Contracts.Workspace;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Deterministic desktop input for sample diagnostics. Totals remain minor amounts from contracts.
/// </summary>
public sealed record SampleReceiptDocumentInput(
    WorkspaceOrderRowContract Order,
    string CenterName,
    string BranchName,
    string CurrencyCode = "EGP",
    int MinorUnitScale = 2,
    string DisplayTimeZoneId = "Africa/Cairo",
    // WebP/PNG/JPEG bytes for the receipt short mark (company stamp).
    byte[]? ThermalMarkWebpBytes = null);
