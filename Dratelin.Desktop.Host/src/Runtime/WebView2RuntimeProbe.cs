using Microsoft.Web.WebView2.Core;

namespace Dratelin.Desktop.Host.Runtime;

/// <summary>
/// نتيجة فحص بيئة العرض قبل إنشاء محطة WebView2 — بدون Winget/تثبيت صامت؛ تُستخدم لعرض رسالة عربية واضحة حتى التثبيت اليدوي المعتمد فقط.
/// </summary>
public sealed record WebView2RuntimeProbeResult(
    bool IsAvailable,
    string? BrowserVersion,
    string UserMessageAr);

/// <summary>
/// فاحص بسيط يعتمد على SDK الرسمي فقط: لا افتراض وجود Evergreen Runtime قبل الإنشاء — واجهة محطة المبيعات تعتمد WebView2 عبر WPF.
/// </summary>
public static class WebView2RuntimeProbe
{
    /// <summary>
    /// Never throws: any failure or an empty version string yields an unavailable result with a
    /// fixed Arabic install message, so callers only check IsAvailable.
    /// </summary>
    public static WebView2RuntimeProbeResult DetectEvergreenRuntime()
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // A blank version is treated as not installed, the same as the not-found exception.
            if (!string.IsNullOrWhiteSpace(version))
                return new WebView2RuntimeProbeResult(true, version, "محرك العرض المدمج جاهز للتشغيل.");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // سيظهر رسالة تثبيت معتمدة في الواجهة.
        }
        catch
        {
            // فشل نادر في الاستعلام — نعامله كغير جاهز مع رسالة عامة بدون كشف تفاصيل أسرار.
        }

        // Every failure path shares this result, so no exception text reaches the user message.
        return new WebView2RuntimeProbeResult(
            false,
            null,
            "يلزم تثبيت حزمة Microsoft Edge WebView2 Runtime لتشغيل واجهة المحطة على هذا الجهاز.");
    }
}
