/*
 * Keeps a single host process per Windows session by holding a named mutex. It also provides
 * startup helpers: global exception handlers, and a background task that prepares an update
 * package recorded earlier. TryAcquire returns a guard only when this process created the mutex,
 * and disposing that guard gives ownership back. Both the handlers and the update task write
 * through one log helper that swallows its own failures.
 */
using System.Text;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using Dratelin.Desktop.Runtime.Updates;

namespace Dratelin.Desktop.Host.Lifecycle;

/// <summary>
/// منع تشغيل نسختين من المحطة نهائيًا — اسم Mutex ثابت محلي للجلسة الحالية.
/// </summary>
internal sealed class SingleInstanceHostGuard : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current logon session, so another session can still
    /// run its own instance.
    /// </summary>
    private const string MutexName = @"Local\DratelinCloudDesktopStationSingleInstance";

    private readonly Mutex _mutex;
    private bool _disposed;

    private SingleInstanceHostGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static SingleInstanceHostGuard? TryAcquire()
    {
        // The requested initial ownership is granted only when createdNew is true; otherwise this
        // handle is just opened and immediately disposed.
        var mutex = new Mutex(initiallyOwned: true, name: MutexName, out var createdNew);
        if (createdNew)
            return new SingleInstanceHostGuard(mutex);

        mutex.Dispose();
        MessageBox.Show(
            "تطبيق ريحان كلاود مفتوح بالفعل على هذا الجهاز.",
            "ريحان كلاود — تنبيه التشغيل",
            MessageBoxButton.OK,
            MessageBoxImage.Information,
            MessageBoxResult.OK,
            MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        return null;
    }

    /// <summary>
    /// معالجات عامة — النصوص الظاهرة للمستخدم عربية ومسجّلة بأمان دون إخراج نص الاستثناء الخام في الرسالة.
    /// </summary>
    public static void AttachGlobalExceptionHandlers(Application app, string stationDataDir)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.DispatcherUnhandledException += (_, e) =>
        {
            AppendSafeErrorLog(stationDataDir, "DispatcherUnhandledException", e.Exception);
            // Marking the exception handled keeps the WPF dispatcher running instead of letting
            // the application terminate.
            e.Handled = true;
            try
            {
                MessageBox.Show(
                    "حدث خطأ غير متوقع في واجهة المحطة وتم تسجيله بأمان. يمكنك متابعة العمل أو إعادة التشغيل.",
                    "ريحان كلاود — تنبيه النظام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
            catch
            {
            }
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject may be a non-Exception object, and such cases are not logged; this
            // handler only records and cannot stop the process from ending.
            if (e.ExceptionObject is Exception ex)
                AppendSafeErrorLog(stationDataDir, "AppDomainUnhandledException", ex);
        };
    }

    /// <summary>
    /// فحص خلفي آمن عند التشغيل: إن وُجدت بيانات تحميل تحديث محفوظة مسبقًا، تُجهَّز الحزمة في الخلفية وبدون حجب النافذة الأساسية.
    /// </summary>
    public static void ScheduleNonBlockingStartupUpdateCheck(string stationDataDir, ReadOnlySpan<byte> stationDbKey)
    {
        // A data directory that is blank, or a key that is not exactly 32 bytes, skips the check
        // silently.
        if (string.IsNullOrWhiteSpace(stationDataDir) || stationDbKey.Length != 32)
            return;

        // A span cannot be captured by the lambda, so the key is copied to an array, which the
        // finally block zeroes once the task ends.
        var keyCopy = stationDbKey.ToArray();
        _ = Task.Run(() =>
        {
            try
            {
                var statePath = Path.Combine(stationDataDir, "updates", "pending-update.json");
                if (!File.Exists(statePath))
                    return;

                using var doc = JsonDocument.Parse(File.ReadAllText(statePath, Encoding.UTF8));
                var root = doc.RootElement;
                var packagePath = root.TryGetProperty("packageFilePath", out var p) ? p.GetString() : null;
                var expectedSha = root.TryGetProperty("expectedSha256", out var s) ? s.GetString() : null;
                // A missing field or a missing package file ends the task without logging
                // anything.
                if (string.IsNullOrWhiteSpace(packagePath) || string.IsNullOrWhiteSpace(expectedSha) || !File.Exists(packagePath))
                    return;

                var dbPath = Path.Combine(stationDataDir, "station.db");
                DesktopAutoUpdateService.PrepareUpdatePackage(packagePath, expectedSha, dbPath, keyCopy);
            }
            catch (Exception ex)
            {
                // Failures such as malformed JSON or an error from package preparation are only
                // logged, never shown to the user.
                AppendSafeErrorLog(stationDataDir, "StartupAutoUpdateCheck", ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(keyCopy);
            }
        });

    }

    private static void AppendSafeErrorLog(string stationDataDir, string category, Exception ex)
    {
        try
        {
            var dir = Path.Combine(stationDataDir, "logs");
            Directory.CreateDirectory(dir);
            // Each entry holds a round-trip UTC timestamp, the category, the exception type name
            // and its message, with no stack trace.
            var line = $"[{DateTimeOffset.UtcNow:O}] {category}: {ex.GetType().Name} - {ex.Message}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(dir, "desktop-host-errors.log"), line, Encoding.UTF8);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            // ReleaseMutex throws when it is called from a thread that does not own the mutex; the
            // empty catch lets disposal continue to the handle.
            _mutex.ReleaseMutex();
        }
        catch
        {
        }

        _mutex.Dispose();
    }
}
