/*
 * Enrolls a desktop station with a cloud server by pairing code, and can also test whether that
 * server is reachable. A run of ExecuteEnrollmentAsync validates the base URL and checks
 * reachability, which also checks the TLS certificate fingerprint. It then posts the pairing code
 * and uses the returned station id and token to download a snapshot. It applies that snapshot to
 * the local stores, saves the base URL and finally hands the enrollment to the manager. One
 * HttpClient serves every request. When the class builds that client itself, its handler writes
 * each observed certificate fingerprint into a field that the reachability check reads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Snapshot;

namespace Dratelin.Desktop.Runtime.Enrollment;

/// <summary>
/// Progress reported by ExecuteEnrollmentAsync, in the pairs 1/20, 2/45, 3/75 and 4/100 for Step
/// and Percent; IsComplete is set only on the last report.
/// </summary>
public sealed record EnrollmentProgressStatus(
    int Step,
    int Percent,
    string MessageAr,
    bool IsComplete = false,
    string? ErrorAr = null);

/// <summary>
/// ServerTimeUtc is in round-trip "O" format; Fingerprint can be null when an injected HttpClient
/// is used.
/// </summary>
public sealed record StationEnrollmentTestResult(
    bool IsReachable,
    string? ServerTimeUtc,
    string? Fingerprint,
    string? ErrorAr = null);

/// <summary>
/// Failed results carry Guid.Empty and empty strings, so the ids are meaningful only when Succeeded
/// is true.
/// </summary>
public sealed record StationEnrollmentClientResult(
    bool Succeeded,
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationCode,
    string StationEpoch,
    string? ErrorMessageAr = null);

public sealed class StationEnrollmentClient : IDisposable
{
    private readonly StationEnrollmentManager _enrollmentManager;
    private readonly EncryptedLocalStationStore _stationStore;
    private readonly StationSnapshotStore? _snapshotStore;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// True only for an injected client, whose handler never calls the fingerprint callback; it
    /// lets the reachability check pass without a fingerprint.
    /// </summary>
    private readonly bool _allowUncheckedInjectedHttpClient;
    /// <summary>
    /// Set from the handler callback during the TLS handshake and read later in
    /// BuildSuccessReachabilityResult, so it holds the value from the latest handshake this
    /// instance saw.
    /// </summary>
    private string? _lastObservedCertFingerprint;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public StationEnrollmentClient(
        StationEnrollmentManager enrollmentManager,
        EncryptedLocalStationStore stationStore,
        HttpClient? httpClient = null,
        string? pinnedCertificateSha256 = null,
        StationSnapshotStore? snapshotStore = null)
    {
        _snapshotStore = snapshotStore;
        _enrollmentManager = enrollmentManager ?? throw new ArgumentNullException(nameof(enrollmentManager));
        _stationStore = stationStore ?? throw new ArgumentNullException(nameof(stationStore));

        if (httpClient == null)
        {
            // The handler reports each server certificate fingerprint through the callback and
            // receives the optional pinned SHA-256 value.
            var handler = OutboundHttpsUrlGuard.CreateHardenedSocketsHttpHandler(
                fingerprint => 
                {
                    _lastObservedCertFingerprint = fingerprint;
                },
                pinnedCertificateSha256);
            // The 30-second timeout applies to every request here, the snapshot download included.
            _httpClient = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            _ownsHttpClient = true;
            _allowUncheckedInjectedHttpClient = false;
        }
        else
        {
            // The caller keeps ownership, so Dispose leaves this client alone.
            _httpClient = httpClient;
            _ownsHttpClient = false;
            _allowUncheckedInjectedHttpClient = true;
        }
    }

    /// <summary>
    /// اختبار اتصال مرور السحابة واستخراج وقت الخادم العامل وبصمة الشهادة.
    /// </summary>
    public async Task<StationEnrollmentTestResult> TestCloudReachabilityAsync(
        string cloudBaseUrl,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cloudBaseUrl))
            return new StationEnrollmentTestResult(false, null, null, "عنوان الخادم السحابي فارغ.");

        // If validation fails, the method returns before any request is sent.
        var validation = await OutboundHttpsUrlGuard.ValidatePublicHttpsBaseUrlAsync(cloudBaseUrl, false, ct).ConfigureAwait(false);
        if (!validation.IsAllowed || validation.CleanBaseUri == null)
            return new StationEnrollmentTestResult(false, null, null, validation.ErrorMessageAr ?? "عنوان الخادم غير صالح.");

        try
        {
            string cleanUrl = validation.CleanBaseUri.ToString().TrimEnd('/');
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{cleanUrl}/health");
            
            // Note: Thumbprint observation callback captures cert fingerprint automatically
            // during handshake if a handler was constructed by us.
            using var resp = await _httpClient.SendAsync(req, ct).ConfigureAwait(false);
            
            // Only a 404 triggers the /baseline fallback. If /baseline also fails, control falls
            // through to the check below, which reports the original /health status, e.g. 404.
            if (!resp.IsSuccessStatusCode && resp.StatusCode == HttpStatusCode.NotFound)
            {
                // Fallback to /baseline if /health is not present
                using var fallbackReq = new HttpRequestMessage(HttpMethod.Get, $"{cleanUrl}/baseline");
                using var fallbackResp = await _httpClient.SendAsync(fallbackReq, ct).ConfigureAwait(false);
                if (fallbackResp.IsSuccessStatusCode)
                {
                    return BuildSuccessReachabilityResult(fallbackResp);
                }
            }

            if (!resp.IsSuccessStatusCode)
            {
                return new StationEnrollmentTestResult(false, null, null, $"الخادم أعاد رمز استجابة غير متوقع: {(int)resp.StatusCode}");
            }

            return BuildSuccessReachabilityResult(resp);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is turned into an unreachable result that
            // carries the exception message.
            return new StationEnrollmentTestResult(false, null, null, $"فشل الاتصال بالخادم: {ex.Message}");
        }
    }

    private StationEnrollmentTestResult BuildSuccessReachabilityResult(HttpResponseMessage resp)
    {
        // The Date header is converted to UTC; without it the local clock is used, so the value is
        // then not the server's time.
        string serverTimeUtc = resp.Headers.Date?.ToUniversalTime().ToString("O")
            ?? DateTimeOffset.UtcNow.ToString("O");

        string? observedFingerprint = _lastObservedCertFingerprint;

        // Without an observed fingerprint, only an injected HttpClient is allowed through.
        if (string.IsNullOrWhiteSpace(observedFingerprint))
        {
            // A client built here must have observed a fingerprint, otherwise the check fails.
            if (!_allowUncheckedInjectedHttpClient)
            {
                return new StationEnrollmentTestResult(false, null, null,
                    "تعذر التحقق من بصمة شهادة الخادم السحابي.");
            }
        }

        // With an injected client, observedFingerprint may be null or empty here.
        return new StationEnrollmentTestResult(true, serverTimeUtc, observedFingerprint, null);
    }

    /// <summary>
    /// تنفيذ الخطوات المتسلسلة للإقران:
    /// 1) فحص اتصال السحابة وبصمة TLS
    /// 2) تأكيد كود الإقران وتسجيل هوية المحطة عبر POST /enroll-pairing
    /// 3) سحب اللقطة الشاملة من /snapshot والحقن المحلي
    /// 4) حفظ التفويض الآمن
    /// </summary>
    public async Task<StationEnrollmentClientResult> ExecuteEnrollmentAsync(
        string cloudBaseUrl,
        Guid tenantId,
        string pairingCode,
        string? stationName = null,
        IProgress<EnrollmentProgressStatus>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cloudBaseUrl))
            return Fail("عنوان الخادم السحابي غير محدد.");
        if (string.IsNullOrWhiteSpace(pairingCode))
            return Fail("كود الإقران مطلوب.");

        var validation = await OutboundHttpsUrlGuard.ValidatePublicHttpsBaseUrlAsync(cloudBaseUrl, false, ct).ConfigureAwait(false);
        if (!validation.IsAllowed || validation.CleanBaseUri == null)
            return Fail(validation.ErrorMessageAr ?? "عنوان الخادم السحابي مرفوض أمنياً.");

        // The cleaned URL is reused for every later request, and TestCloudReachabilityAsync
        // validates it again.
        string cleanUrl = validation.CleanBaseUri.ToString().TrimEnd('/');

        // الخطوة 1: فحص اتصال السحابة وبصمة الشهادة
        progress?.Report(new EnrollmentProgressStatus(1, 20, "جارٍ التحقق من اتصال السحابة وهيكل الشهادة..."));
        // Checking reachability first keeps the pairing code from being sent to a server that
        // failed the certificate check.
        var reachCheck = await TestCloudReachabilityAsync(cleanUrl, ct).ConfigureAwait(false);
        if (!reachCheck.IsReachable)
            return Fail(reachCheck.ErrorAr ?? "تعذر الوصول إلى الخادم السحابي.");

        // الخطوة 2: تبادل كود الإقران عبر /enroll-pairing
        progress?.Report(new EnrollmentProgressStatus(2, 45, "جارٍ مصادقة كود الإقران وتسجيل هوية المحطة في السحابة..."));
        // The pairing code is trimmed so pasted whitespace does not change it. OsVersion
        // carries the OS version string and AppVersion is fixed.
        var enrollRequest = new EnrollByPairingCodeRequest(
            PairingCode: pairingCode.Trim(),
            MachineName: Environment.MachineName,
            OsVersion: Environment.OSVersion.ToString(),
            AppVersion: "1.0.0",
            StationName: stationName);

        // SendPostJsonSafeAsync returns null when the transport throws. The ?? turns that into an
        // InvalidOperationException, so a network failure here throws instead of returning Fail.
        using var enrollResp = await SendPostJsonSafeAsync(
            $"{cleanUrl}/api/v1/centers/{tenantId:D}/stations/enroll-pairing",
            enrollRequest, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("فشل إرسال طلب الإقران.");

        // Error bodies are searched for a readable message and fall back to a generic one.
        if (!enrollResp.IsSuccessStatusCode)
        {
            string errBody = await enrollResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            string? detail = ExtractErrorMessage(errBody);
            return Fail(detail ?? "فشل اعتماد كود الإقران في السحابة.");
        }

        // A body of literal JSON null gives null; malformed JSON throws instead.
        var enrollResult = await enrollResp.Content
            .ReadFromJsonAsync<EnrollStationResponse>(JsonOptions, ct).ConfigureAwait(false);

        if (enrollResult == null)
            return Fail("بيانات استجابة تسجيل المحطة غير صالحة.");

        // الخطوة 3: سحب اللقطة الشاملة والحقن في الخزنة المحلية
        progress?.Report(new EnrollmentProgressStatus(3, 75, "تم تأكيد الهوية؛ جارٍ سحب اللقطة الشاملة والتحقق من البصمة..."));
        
        // The snapshot URL and the bearer token both come from the enrollment response, so this
        // step must follow step 2.
        using var snapReq = new HttpRequestMessage(HttpMethod.Get,
            $"{cleanUrl}/api/v1/centers/{tenantId:D}/stations/{enrollResult.StationId:D}/snapshot");
        snapReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", enrollResult.StationToken);

        // Unlike the POST, this request is not wrapped, so transport errors and timeouts propagate
        // to the caller.
        using var snapResp = await _httpClient.SendAsync(snapReq, ct).ConfigureAwait(false);
        
        if (!snapResp.IsSuccessStatusCode)
        {
            return Fail($"فشل سحب اللقطة الأولية للمحطة (HTTP {(int)snapResp.StatusCode}).");
        }

        var snapshotDto = await snapResp.Content
            .ReadFromJsonAsync<StationSnapshotDto>(JsonOptions, ct).ConfigureAwait(false);

        if (snapshotDto == null)
            return Fail("تعذر قراءة بيانات اللقطة الأولية للمحطة.");

        // ──────── الحقن والاستيراد الفعلي في الخزنة الداخلية ────────
        await _stationStore.ApplySnapshotAsync(snapshotDto, ct).ConfigureAwait(false);
        // The snapshot store serves the offline-readiness check and the catalog reads.
        if (_snapshotStore is not null)
        {
            // The same DTO is applied to both stores, the encrypted store first.
            await _snapshotStore.ApplySnapshotAsync(snapshotDto, ct).ConfigureAwait(false);
        }
        
        // حفظ قاعدة السحابة المركزية في إعدادات الخزنة الآمنة
        await _stationStore.SaveSettingJsonAsync("cloud_base_url", cleanUrl, ct).ConfigureAwait(false);

        // الخطوة 4: حفظ التفويض الآمن
        _enrollmentManager.SaveEnrollment(enrollResult);

        // Reached only after the snapshot is applied, the URL saved and the enrollment handed to
        // the manager. A failure in an earlier step returns or throws before SaveEnrollment runs,
        // although the stores may already hold the snapshot.
        progress?.Report(new EnrollmentProgressStatus(4, 100, "اكتمل إقران المحطة بنجاح. جاهزة للعمل اليومي.", IsComplete: true));

        return new StationEnrollmentClientResult(
            true,
            enrollResult.StationId,
            enrollResult.TenantId,
            enrollResult.BranchId,
            enrollResult.StationCode,
            enrollResult.StationEpoch);
    }

    /// <summary>
    /// The bare catch maps every exception, cancellation included, to null.
    /// </summary>
    private async Task<HttpResponseMessage?> SendPostJsonSafeAsync<T>(string url, T body, CancellationToken ct)
    {
        try
        {
            return await _httpClient.PostAsJsonAsync(url, body, JsonOptions, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gives one uniform failure shape for every early exit of ExecuteEnrollmentAsync.
    /// </summary>
    private static StationEnrollmentClientResult Fail(string messageAr)
    {
        return new StationEnrollmentClientResult(false, Guid.Empty, Guid.Empty, Guid.Empty,
            string.Empty, string.Empty, messageAr);
    }

    /// <summary>
    /// Checks "detail", "messageAr" and "error" in that order, and the first one present wins. For
    /// example, {"error":"x","detail":"y"} gives "y". An empty or non-JSON body, a non-object root
    /// or a non-string value ends in the catch and gives null.
    /// </summary>
    private static string? ExtractErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var d)) return d.GetString();
            if (doc.RootElement.TryGetProperty("messageAr", out var m)) return m.GetString();
            if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString();
        }
        catch { }
        return null;
    }

    public void Dispose()
    {
        // Only a client this class created is disposed, together with its handler.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
