/*
 * Holds the local receipt, label and A4 printer names, paper width and the drawer-kick setting
 * used for desktop printing.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record LocalPrinterMappingContract(
    string ReceiptPrinterName = "",
    int PaperWidthMm = 80,
    bool AutoKickDrawer = true,
    string LabelPrinterName = "",
    string A4PrinterName = "");
