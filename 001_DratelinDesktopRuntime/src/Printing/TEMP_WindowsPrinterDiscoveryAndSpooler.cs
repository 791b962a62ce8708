// TEMPORARY skeleton so the project compiles while the real class is written; deleted by its issue.
namespace Dratelin.Desktop.Runtime.Printing;
public sealed class WindowsPrinterDiscoveryAndSpooler : IWindowsPrinterDiscoveryAndSpooler
{
    public WindowsPrinterDiscoveryAndSpooler() { }
    public IReadOnlyList<DiscoveredPrinterContract> GetInstalledPrinters() => throw new NotImplementedException();
    public PrinterSpoolOutcome SendRawBytes(string printerName, byte[] rawBytes, string documentTitle, string dataType = "RAW") => throw new NotImplementedException();
}
