// Stand-in for a printer device, written for tests and tries: it implements the runtime's
// IWindowsPrinterDiscoveryAndSpooler over a folder, writing each job's bytes to a file named
// "<jobId>-<title>". Nothing reaches a real printer or the Windows spooler.
using Dratelin.Desktop.Runtime.Printing;

namespace Dratelin.Stubs.PrinterStandIn;

/// <summary>
/// A configured set of printer names (the first is the default unless one is named), some of which
/// may be offline. Jobs get increasing ids, as a spooler hands out, so a test can find each job's
/// file and compare its bytes with what was rendered.
/// </summary>
public sealed class FolderPrinterSpoolerStandIn : IWindowsPrinterDiscoveryAndSpooler
{
    private const int ErrorNotReady = 21;
    private const int ErrorInvalidPrinterName = 1801;

    private readonly object _lock = new();
    private readonly string _outputDirectory;
    private readonly IReadOnlyList<string> _printerNames;
    private readonly string _defaultPrinterName;
    private readonly HashSet<string> _offlinePrinterNames;
    private int _lastJobId;

    public FolderPrinterSpoolerStandIn(
        string outputDirectory,
        IEnumerable<string> printerNames,
        string? defaultPrinterName = null,
        IEnumerable<string>? offlinePrinterNames = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentNullException.ThrowIfNull(printerNames);
        _outputDirectory = outputDirectory;
        _printerNames = printerNames.ToArray();
        if (_printerNames.Count == 0)
        {
            throw new ArgumentException("At least one printer name is needed.", nameof(printerNames));
        }

        _defaultPrinterName = defaultPrinterName ?? _printerNames[0];
        _offlinePrinterNames = new HashSet<string>(offlinePrinterNames ?? [], StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(_outputDirectory);
    }

    public IReadOnlyList<DiscoveredPrinterContract> GetInstalledPrinters() =>
        _printerNames
            .Select(name => new DiscoveredPrinterContract(
                name,
                string.Equals(name, _defaultPrinterName, StringComparison.OrdinalIgnoreCase),
                !_offlinePrinterNames.Contains(name)))
            .ToArray();

    public PrinterSpoolOutcome SendRawBytes(string printerName, byte[] rawBytes, string documentTitle, string dataType = "RAW")
    {
        ArgumentNullException.ThrowIfNull(rawBytes);

        if (string.IsNullOrWhiteSpace(printerName)
            || !_printerNames.Contains(printerName, StringComparer.OrdinalIgnoreCase))
        {
            return new PrinterSpoolOutcome(false, 0, $"الطابعة ({printerName}) غير مثبتة على هذا الجهاز.", ErrorInvalidPrinterName);
        }

        if (_offlinePrinterNames.Contains(printerName))
        {
            return new PrinterSpoolOutcome(false, 0, $"الطابعة ({printerName}) غير متصلة حالياً؛ تعذر إرسال أمر الطباعة.", ErrorNotReady);
        }

        // One lock keeps job ids and their files in the same order.
        lock (_lock)
        {
            int jobId = ++_lastJobId;
            File.WriteAllBytes(Path.Combine(_outputDirectory, $"{jobId}-{ToFileName(documentTitle)}"), rawBytes);
            return new PrinterSpoolOutcome(true, jobId, string.Empty);
        }
    }

    /// <summary>Keeps letters (Arabic too), digits, '-', '_' and '.'; anything else becomes '_'.</summary>
    private static string ToFileName(string? title)
    {
        var chars = (title ?? string.Empty).Trim()
            .Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.' ? ch : '_')
            .Take(80)
            .ToArray();
        string name = new string(chars).Trim('.');
        return name.Length == 0 ? "job" : name;
    }
}
