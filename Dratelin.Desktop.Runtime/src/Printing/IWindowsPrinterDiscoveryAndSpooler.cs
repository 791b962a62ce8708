/*
 * Declares a contract for listing installed printers and sending byte payloads to a named printer,
 * returning an outcome.
 */
using System.Diagnostics.CodeAnalysis;
using Dratelin.Contracts.Operations;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Printer discovery and RAW spooling.
/// </summary>
public interface IWindowsPrinterDiscoveryAndSpooler
{
    IReadOnlyList<DiscoveredPrinterContract> GetInstalledPrinters();

    /// <summary>
    /// Leaving dataType at its default sends the bytes as RAW.
    /// </summary>
    PrinterSpoolOutcome SendRawBytes(string printerName, byte[] rawBytes, string documentTitle, string dataType = "RAW");
}
