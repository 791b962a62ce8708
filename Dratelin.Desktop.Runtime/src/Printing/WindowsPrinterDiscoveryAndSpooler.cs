/*
 * Lists the machine's printers and sends a byte buffer to one of them as a single-page spooler
 * job, turning each failure into a PrinterSpoolOutcome that carries an Arabic message and a Win32
 * error code. Discovery asks EnumPrinters for level-2 records of local and connected printers,
 * then marks the default printer by a case-insensitive name match and works out the online flag
 * from attribute and status bits. Spooling follows the spooler's order: open, start document,
 * start page, write, end page, end document, close. Its finally blocks undo each opened step, even
 * after an early return. The class holds no state, and each call works only on its own handle and
 * buffer.
 */
using System.Runtime.InteropServices;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Lists installed printers and spools RAW/XPS jobs through the Windows spooler (winspool.drv),
/// so receipts, labels and PDFs reach the device unchanged. Where the spooler API is absent (not
/// Windows) it lists no printers and answers a failed outcome rather than throwing, so the bridge
/// can tell the operator instead of failing the message.
/// </summary>
public sealed class WindowsPrinterDiscoveryAndSpooler : IWindowsPrinterDiscoveryAndSpooler
{
    /// <summary>
    /// These flags are combined at the call site, so the list holds both printers installed on this
    /// machine and connections to shared printers.
    /// </summary>
    private const int PrinterEnumLocal = 0x2;
    private const int PrinterEnumConnections = 0x4;
    /// <summary>
    /// Either bit marks a printer offline. For example, Attributes 0x440 contains the 0x400 bit, so
    /// that printer is reported as not online even when Status is 0.
    /// </summary>
    private const int PrinterAttributeWorkOffline = 0x400;
    private const int PrinterStatusOffline = 0x80;
    /// <summary>
    /// These codes go into outcomes that no Win32 call produced, so the caller still gets a code
    /// alongside the message.
    /// </summary>
    private const int ErrorNotSupported = 50;
    private const int ErrorInvalidPrinterName = 1801;

    private const string SpoolerUnavailableAr = "خدمة الطباعة في ويندوز غير متاحة على هذا الجهاز؛ تعذر إرسال أمر الطباعة.";

    public IReadOnlyList<DiscoveredPrinterContract> GetInstalledPrinters()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        try
        {
            // Only a missing library or a missing entry point is turned into an empty list; any
            // other exception from enumeration still propagates.
            return EnumerateWindowsPrinters();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }
    }

    public PrinterSpoolOutcome SendRawBytes(string printerName, byte[] rawBytes, string documentTitle, string dataType = "RAW")
    {
        // A null buffer is a caller error and throws, while a blank printer name is answered with
        // a failed outcome.
        ArgumentNullException.ThrowIfNull(rawBytes);

        if (!OperatingSystem.IsWindows())
        {
            return new PrinterSpoolOutcome(false, 0, SpoolerUnavailableAr, ErrorNotSupported);
        }

        if (string.IsNullOrWhiteSpace(printerName))
        {
            return new PrinterSpoolOutcome(false, 0, "لم يتم تحديد الطابعة المطلوبة لأمر الطباعة.", ErrorInvalidPrinterName);
        }

        try
        {
            // A blank data type falls back to RAW, so the bytes reach the device without driver
            // rendering.
            return SpoolOnWindows(printerName, rawBytes, documentTitle, string.IsNullOrWhiteSpace(dataType) ? "RAW" : dataType);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new PrinterSpoolOutcome(false, 0, SpoolerUnavailableAr, ErrorNotSupported);
        }
    }

    private static List<DiscoveredPrinterContract> EnumerateWindowsPrinters()
    {
        const int flags = PrinterEnumLocal | PrinterEnumConnections;
        var printers = new List<DiscoveredPrinterContract>();

        // The first call only asks for the buffer size; no printers at all also ends here.
        NativeMethods.EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out int needed, out _);
        if (needed <= 0)
        {
            return printers;
        }

        // The buffer holds the records and the strings they point into. PtrToStructure copies
        // those strings into managed strings, so the returned list stays valid after FreeHGlobal.
        IntPtr buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // If this second call fails, for instance because printers were added after the size
            // query, the method returns an empty list and does not retry.
            if (!NativeMethods.EnumPrinters(flags, null, 2, buffer, needed, out _, out int returned))
            {
                return printers;
            }

            string? defaultName = GetDefaultPrinterName();
            // This size is the stride between records, so PrinterInfo2's field order and types
            // must match the native level-2 layout exactly.
            int size = Marshal.SizeOf<PrinterInfo2>();
            for (int i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + i * size);
                if (string.IsNullOrEmpty(info.PrinterName))
                {
                    continue;
                }

                bool offline = (info.Attributes & PrinterAttributeWorkOffline) != 0 || (info.Status & PrinterStatusOffline) != 0;
                printers.Add(new DiscoveredPrinterContract(
                    info.PrinterName,
                    string.Equals(info.PrinterName, defaultName, StringComparison.OrdinalIgnoreCase),
                    !offline,
                    info.PortName,
                    info.DriverName));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return printers;
    }

    private static string? GetDefaultPrinterName()
    {
        int length = 0;
        // Called with a null buffer, this reports the needed length in chars. A length of zero
        // means there is no default printer, so the method returns null and no printer is flagged
        // as default.
        NativeMethods.GetDefaultPrinter(null, ref length);
        if (length <= 0)
        {
            return null;
        }

        var chars = new char[length];
        // The returned length counts the terminating NUL, which is cut off here.
        return NativeMethods.GetDefaultPrinter(chars, ref length) ? new string(chars, 0, Math.Max(0, length - 1)) : null;
    }

    private static PrinterSpoolOutcome SpoolOnWindows(string printerName, byte[] rawBytes, string documentTitle, string dataType)
    {
        // Failure reads the last error straight after the failed OpenPrinter, before any other
        // native call can replace it.
        if (!NativeMethods.OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
        {
            return Failure($"تعذر فتح الطابعة ({printerName})؛ تأكد أنها مثبتة ومتصلة بهذا الجهاز.");
        }

        try
        {
            var docInfo = new DocInfo1 { DocName = string.IsNullOrWhiteSpace(documentTitle) ? "Dratelin" : documentTitle, DataType = dataType };
            int jobId = NativeMethods.StartDocPrinter(printer, 1, docInfo);
            // A non-positive job id means the document never started, so EndDocPrinter is skipped
            // and only the outer finally closes the handle.
            if (jobId <= 0)
            {
                return Failure($"تعذر بدء مستند الطباعة على الطابعة ({printerName}).");
            }

            try
            {
                if (!NativeMethods.StartPagePrinter(printer))
                {
                    // The return value is built before the finally runs, so Failure captures
                    // StartPagePrinter's error before EndDocPrinter can change it.
                    return Failure($"تعذر بدء صفحة الطباعة على الطابعة ({printerName}).");
                }

                bool written = NativeMethods.WritePrinter(printer, rawBytes, rawBytes.Length, out int writtenCount);
                // The error is read before EndPagePrinter can overwrite it.
                int writeError = written ? 0 : Marshal.GetLastWin32Error();
                NativeMethods.EndPagePrinter(printer);
                // A short write counts as failure, but the outcome keeps the job id, because a job
                // already exists in the queue.
                if (!written || writtenCount != rawBytes.Length)
                {
                    return new PrinterSpoolOutcome(false, jobId, $"تعذر إرسال بيانات الطباعة كاملة إلى الطابعة ({printerName}).", writeError);
                }
            }
            finally
            {
                // Once a document has started, it is always ended, even after a failed page or
                // write, so no job is left open on the printer.
                NativeMethods.EndDocPrinter(printer);
            }

            return new PrinterSpoolOutcome(true, jobId, string.Empty);
        }
        finally
        {
            NativeMethods.ClosePrinter(printer);
        }
    }

    /// <summary>
    /// Call this only directly after the failing native call; any call made in between with
    /// SetLastError would replace the code.
    /// </summary>
    private static PrinterSpoolOutcome Failure(string messageAr) =>
        new(false, 0, messageAr, Marshal.GetLastWin32Error());

    /// <summary>
    /// As a class it is marshalled as a pointer to the native record. OutputFile stays null, so the
    /// job goes to the printer rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public string? ServerName;
        public string? PrinterName;
        public string? ShareName;
        public string? PortName;
        public string? DriverName;
        public string? Comment;
        public string? Location;
        public IntPtr DevMode;
        public string? SepFile;
        public string? PrintProcessor;
        public string? Datatype;
        public string? Parameters;
        public IntPtr SecurityDescriptor;
        public int Attributes;
        public int Priority;
        public int DefaultPriority;
        public int StartTime;
        public int UntilTime;
        public int Status;
        public int Jobs;
        public int AveragePpm;
    }

    /// <summary>
    /// SetLastError on every import lets Marshal.GetLastWin32Error read each call's own error, and
    /// the W entry points match the Unicode string fields.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinters(int flags, string? name, int level, IntPtr printerEnum, int bufferSize, out int needed, out int returned);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDefaultPrinter(char[]? buffer, ref int bufferLength);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr printer);
    }
}
