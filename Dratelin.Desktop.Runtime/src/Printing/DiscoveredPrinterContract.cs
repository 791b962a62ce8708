namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// A printer found on this machine: its queue name, default flag, online state and optional port and driver.
/// </summary>
public sealed record DiscoveredPrinterContract(
    string PrinterName,
    bool IsDefault,
    bool IsOnline,
    string? PortName = null,
    string? DriverName = null);
