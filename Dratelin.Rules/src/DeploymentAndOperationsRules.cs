/*
 * Pure static rules for releases and operations: they check release manifests, qualify a candidate
 * package against its manifest, order semantic versions, test disaster-recovery results against
 * fixed RPO/RTO limits, reconcile a tenant's data after a restore, check environment settings,
 * redact alert metadata and map alert codes to runbooks. Nothing here holds mutable state; the
 * methods share only the two compiled regexes and the two limit constants.
 * EvaluatePackageQualification relies on CompareVersions for its last check, and metadata
 * redaction is handed to SecurityAuditAndComplianceRules.RedactSensitivePayload after a JSON parse
 * check.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dratelin.Rules;

/// <summary>
/// Flags record how far qualification got before the first failed check; checks that were never
/// reached are reported as false, not as unknown.
/// </summary>
public sealed record PackageQualificationResult(
    bool IsQualified,
    string ReasonAr,
    bool IsChecksumValid,
    bool IsPublisherValid,
    bool IsVersionCompatible);

public static class DeploymentAndOperationsRules
{
    /// <summary>
    /// Inclusive upper bounds used both in the pass test and in the result message, so changing
    /// them changes both.
    /// </summary>
    public const double MaxTargetRpoMinutes = 15.0;
    public const double MaxTargetRtoMinutes = 240.0;

    /// <summary>
    /// Anchored pattern with groups 1–3 for major, minor and patch, 4 for the pre-release tag and 5
    /// for build metadata; "2.4.1-beta.2+abc" matches with group 4 "beta.2" and group 5 "abc",
    /// while "2.4" does not match.
    /// </summary>
    private static readonly Regex SemVerRegex = new Regex(@"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z\.-]+))?(?:\+([0-9A-Za-z\.-]+))?$", RegexOptions.Compiled);
    /// <summary>
    /// Exactly 64 hex digits in either case, with nothing before or after them.
    /// </summary>
    private static readonly Regex Sha256Regex = new Regex(@"^[A-Fa-f0-9]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its message, so a caller sees at
    /// most one problem per call; the message is null only on success. Values are trimmed only for
    /// testing, and the caller's strings are not changed.
    /// </summary>
    public static (bool IsValid, string? Message) ValidateReleaseManifest(
        string buildId,
        string semanticVersion,
        string minSupportedDesktopVersion,
        string minSupportedApiVersion,
        string postgresSchemaVersion,
        string packageFileName,
        string packageChecksumSha256,
        string publisherThumbprint)
    {
        if (string.IsNullOrWhiteSpace(buildId))
        {
            return (false, "معرف البناء مطلوب ولا يمكن تركه فارغاً.");
        }

        // Only the release version and the desktop minimum must be semantic versions; the API and
        // schema versions below need only be non-blank.
        if (string.IsNullOrWhiteSpace(semanticVersion) || !SemVerRegex.IsMatch(semanticVersion.Trim()))
        {
            return (false, "رقم الإصدار لا يطابق صيغة الترقيم الدلالي المعتمدة (Semantic Versioning).");
        }

        if (string.IsNullOrWhiteSpace(minSupportedDesktopVersion) || !SemVerRegex.IsMatch(minSupportedDesktopVersion.Trim()))
        {
            return (false, "الحد الأدنى لإصدار المحطة لا يطابق صيغة الترقيم الدلالي.");
        }

        if (string.IsNullOrWhiteSpace(minSupportedApiVersion))
        {
            return (false, "الحد الأدنى لإصدار واجهة التطبيق مطلوب.");
        }

        if (string.IsNullOrWhiteSpace(postgresSchemaVersion))
        {
            return (false, "إصدار مخطط قاعدة البيانات مطلوب.");
        }

        if (string.IsNullOrWhiteSpace(packageFileName))
        {
            return (false, "اسم ملف الحزمة مطلوب.");
        }

        if (string.IsNullOrWhiteSpace(packageChecksumSha256) || !Sha256Regex.IsMatch(packageChecksumSha256.Trim()))
        {
            return (false, "بصمة التحقق SHA-256 للحزمة غير صالحة، يجب أن تتكون من 64 رمزاً ست عشرياً.");
        }

        // Only the trimmed length is checked, so any 32 or more non-space characters pass
        // regardless of content.
        if (string.IsNullOrWhiteSpace(publisherThumbprint) || publisherThumbprint.Trim().Length < 32)
        {
            return (false, "بصمة الشهادة الرقمية للناشر غير صالحة.");
        }

        return (true, null);
    }

    /// <summary>
    /// Checks run as revocation, channel, publisher, checksum, then version, and the first failure
    /// wins. The candidate version is compared with minSupportedDesktopVersion, not with
    /// manifestVersion.
    /// </summary>
    public static PackageQualificationResult EvaluatePackageQualification(
        string candidateVersion,
        string candidateFileName,
        string candidateChecksumSha256,
        string candidatePublisherThumbprint,
        string candidateChannel,
        string manifestVersion,
        string manifestFileName,
        string manifestChecksumSha256,
        string manifestPublisherThumbprint,
        string manifestChannel,
        string minSupportedDesktopVersion,
        bool isManifestRevoked)
    {
        if (isManifestRevoked)
        {
            return new PackageQualificationResult(false, "تم سحب واعتماد إلغاء هذا الإصدار من قبل إدارة المنصة لدواعي الأمان أو التشغيل.", false, false, false);
        }

        // The null-conditional Trim turns a null side into null, and string.Equals treats two
        // nulls as equal, so a candidate and manifest that both lack a channel pass this step.
        if (!string.Equals(candidateChannel?.Trim(), manifestChannel?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new PackageQualificationResult(false, "قناة الحزمة لا تطابق قناة الإصدار المستهدفة في البيئة.", false, false, false);
        }

        if (!string.Equals(candidatePublisherThumbprint?.Trim(), manifestPublisherThumbprint?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new PackageQualificationResult(false, "بصمة الناشر الرقمية للحزمة غير موثوقة أو لا تطابق الشهادة المعتمدة للمنصة.", false, false, false);
        }

        // Case-insensitive because a hex digest is equally valid in upper or lower case;
        // surrounding whitespace is trimmed on both sides.
        if (!string.Equals(candidateChecksumSha256?.Trim(), manifestChecksumSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new PackageQualificationResult(false, "بصمة التحقق SHA-256 لملف الحزمة لا تطابق الأصل المنشور، هناك اشتباه في تلف أو تعديل الملف.", false, true, false);
        }

        // Only a strictly lower version fails: candidate 1.2.0 against minimum 1.2.0 gives 0 and
        // qualifies, while 1.2.0-rc.1 against 1.2.0 gives -1 and is rejected.
        var cmp = CompareVersions(candidateVersion, minSupportedDesktopVersion);
        if (cmp < 0)
        {
            return new PackageQualificationResult(false, "إصدار الحزمة أقل من الحد الأدنى المسموح به للتشغيل، يجب الترقية إلى إصدار أحدث.", true, true, false);
        }

        return new PackageQualificationResult(true, "الحزمة مؤهلة ومعتمدة رقمياً ومطابقة لمعايير النشر والتشغيل.", true, true, true);
    }

    /// <summary>
    /// Returns negative, zero or positive like Compare. A blank v1 is tested first, so two blank
    /// inputs return -1 rather than 0. If either string is not a semantic version, the raw
    /// untrimmed strings are compared ordinally instead.
    /// </summary>
    public static int CompareVersions(string v1, string v2)
    {
        if (string.IsNullOrWhiteSpace(v1)) return -1;
        if (string.IsNullOrWhiteSpace(v2)) return 1;

        var match1 = SemVerRegex.Match(v1.Trim());
        var match2 = SemVerRegex.Match(v2.Trim());

        if (!match1.Success || !match2.Success)
        {
            return string.Compare(v1, v2, StringComparison.Ordinal);
        }

        // Parts are compared as integers, not text, so 1.10.0 ranks above 1.9.0.
        int major1 = int.Parse(match1.Groups[1].Value, CultureInfo.InvariantCulture);
        int major2 = int.Parse(match2.Groups[1].Value, CultureInfo.InvariantCulture);
        if (major1 != major2) return major1.CompareTo(major2);

        int minor1 = int.Parse(match1.Groups[2].Value, CultureInfo.InvariantCulture);
        int minor2 = int.Parse(match2.Groups[2].Value, CultureInfo.InvariantCulture);
        if (minor1 != minor2) return minor1.CompareTo(minor2);

        int patch1 = int.Parse(match1.Groups[3].Value, CultureInfo.InvariantCulture);
        int patch2 = int.Parse(match2.Groups[3].Value, CultureInfo.InvariantCulture);
        if (patch1 != patch2) return patch1.CompareTo(patch2);

        // Group 4 reports no success when no pre-release tag is present, so this is true only for
        // versions such as "1.0.0-rc".
        bool pre1 = match1.Groups[4].Success && !string.IsNullOrEmpty(match1.Groups[4].Value);
        bool pre2 = match2.Groups[4].Success && !string.IsNullOrEmpty(match2.Groups[4].Value);

        // A release ranks above a pre-release of the same number: 1.0.0 against 1.0.0-rc returns
        // 1.
        if (!pre1 && pre2) return 1;
        if (pre1 && !pre2) return -1;
        if (pre1 && pre2)
        {
            // Tags are compared as whole strings, ordinally: "beta.10" against "beta.2" compares
            // '1' with '2' and so ranks lower. Build metadata in group 5 is never read, so 1.0.0+a
            // and 1.0.0+b return 0.
            return string.Compare(match1.Groups[4].Value, match2.Groups[4].Value, StringComparison.Ordinal);
        }

        return 0;
    }

    /// <summary>
    /// Each value passes only inside the inclusive range from zero to its limit: an RPO of 15.0
    /// passes and 15.1 fails, and a negative value fails as well. NaN fails both comparisons.
    /// </summary>
    public static RpoRtoEvaluationResult EvaluateRpoAndRto(
        double actualRpoMinutes,
        double actualRtoMinutes)
    {
        bool rpoOk = actualRpoMinutes >= 0 && actualRpoMinutes <= MaxTargetRpoMinutes;
        bool rtoOk = actualRtoMinutes >= 0 && actualRtoMinutes <= MaxTargetRtoMinutes;

        var msg = rpoOk && rtoOk
            ? $"الاستعادة محققة لمستهدفات الكوارث: نقطة الاسترداد ({actualRpoMinutes:F1} دقيقة <= {MaxTargetRpoMinutes} دقيقة) وزمن الاستعادة ({actualRtoMinutes:F1} دقيقة <= {MaxTargetRtoMinutes} دقيقة)."
            : $"الاستعادة خارج المستهدف المعتمد: RPO={actualRpoMinutes:F1}m (الحد {MaxTargetRpoMinutes}m), RTO={actualRtoMinutes:F1}m (الحد {MaxTargetRtoMinutes}m).";

        return new RpoRtoEvaluationResult(
            actualRpoMinutes,
            actualRtoMinutes,
            MaxTargetRpoMinutes,
            MaxTargetRtoMinutes,
            rpoOk,
            rtoOk,
            msg);
    }

    /// <summary>
    /// Four independent checks feed one status. Only post-snapshot violations add entries to the
    /// anomalies list; ledger, cash or custody mismatches appear only as flags and in the message.
    /// postSnapshotChecks must be non-null for the foreach, and an empty list counts as guaranteed.
    /// </summary>
    public static TenantRestoreReconciliationResult ReconcileTenantRestoreData(
        Guid tenantId,
        long totalDebitMinor,
        long totalCreditMinor,
        int activeDrawersCount,
        long reportedCashMinor,
        long recordedShiftCashMinor,
        int custodyDevicesCount,
        int activeRepairOrdersCount,
        IReadOnlyList<PostSnapshotRevocationCheck> postSnapshotChecks)
    {
        bool ledgerBalanced = totalDebitMinor == totalCreditMinor;
        bool cashBalanced = reportedCashMinor == recordedShiftCashMinor;
        // Custody holds when devices do not exceed open repair orders: 3 devices with 5 orders
        // passes, 6 with 5 fails.
        bool custodyBalanced = custodyDevicesCount <= activeRepairOrdersCount;

        var anomalies = new List<string>();
        bool postSnapshotGuaranteed = true;

        foreach (var check in postSnapshotChecks)
        {
            // Both conditions are needed: an entity revoked after the snapshot but inactive in the
            // restored data is acceptable.
            if (check.RevokedAfterSnapshot && check.IsActiveInRestoredState)
            {
                postSnapshotGuaranteed = false;
                anomalies.Add($"الكيان {check.EntityId} تم إلغاء تفويضه بعد نقطة النسخة الاحتياطية ولا يجوز إعادة تنشيطه تلقائياً.");
            }
        }

        bool allOk = ledgerBalanced && cashBalanced && custodyBalanced && postSnapshotGuaranteed;
        // Failed is reserved for a post-snapshot reactivation; when only the ledger, cash or
        // custody checks fail, the status is Warning.
        var status = allOk ? "Passed" : (postSnapshotGuaranteed ? "Warning" : "Failed");
        var message = allOk
            ? $"تمت مطابقة أرصدة المركز {tenantId} بنجاح: توازن الدفتر={ledgerBalanced}، مطابقة الصندوق={cashBalanced}، سلامة العهدة={custodyBalanced}، وصيانة القرارات اللاحقة={postSnapshotGuaranteed}."
            : $"هناك تعارض في مطابقة بيانات المركز {tenantId}: توازن الدفتر={ledgerBalanced}، مطابقة الصندوق={cashBalanced}، سلامة العهدة={custodyBalanced}، صيانة القرارات اللاحقة={postSnapshotGuaranteed}.";

        return new TenantRestoreReconciliationResult(
            tenantId,
            ledgerBalanced,
            totalDebitMinor,
            totalCreditMinor,
            cashBalanced,
            reportedCashMinor,
            recordedShiftCashMinor,
            custodyBalanced,
            custodyDevicesCount,
            activeRepairOrdersCount,
            postSnapshotGuaranteed,
            anomalies,
            status,
            message);
    }

    /// <summary>
    /// The blank checks apply in every environment, and the production-only checks add to them.
    /// Only errors decide validity; warnings are returned but never make the result invalid.
    /// </summary>
    public static EnvironmentValidationResult ValidateEnvironmentConfiguration(
        bool isProduction,
        string connectionString,
        string fieldProtectionSecret,
        string platformBootstrapToken,
        string paymobMerchantId,
        string paymobEnvironmentKind,
        string forwardedProtoHeader,
        bool isCookieSecureEnforced)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            errors.Add("سلسلة الاتصال بقاعدة البيانات غير مهيأة.");
        }

        if (string.IsNullOrWhiteSpace(fieldProtectionSecret))
        {
            errors.Add("مفتاح حماية الحقول وتشفير الأسرار (FieldProtectionSecret) مفقود.");
        }

        if (string.IsNullOrWhiteSpace(platformBootstrapToken))
        {
            errors.Add("رمز تفعيل منصة الإدارة الأولى (PlatformBootstrapToken) مفقود.");
        }

        // A null secret or token skips its production check through the null guard, leaving one
        // error. An empty string is not null, so in production "" also fails the 32-character
        // length test and produces two errors.
        if (isProduction)
        {
            if (fieldProtectionSecret != null && (fieldProtectionSecret.Contains("Test", StringComparison.OrdinalIgnoreCase) ||
                                                 fieldProtectionSecret.Contains("Demo", StringComparison.OrdinalIgnoreCase) ||
                                                 fieldProtectionSecret.Contains("Mock", StringComparison.OrdinalIgnoreCase) ||
                                                 fieldProtectionSecret.Length < 32))
            {
                errors.Add("بيئة الإنتاج تحتوي على مفتاح تشفير تجريبي أو غير كافٍ في الطول والأمان (ST-16).");
            }

            if (platformBootstrapToken != null && (platformBootstrapToken.Contains("Test", StringComparison.OrdinalIgnoreCase) ||
                                                  platformBootstrapToken.Contains("Demo", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add("بيئة الإنتاج تحتوي على توكن منصة تجريبي (ST-16).");
            }

            // Matches anywhere in the string, case-insensitively, and produces only a warning, so
            // it does not block validity.
            if (connectionString != null && (connectionString.Contains("test", StringComparison.OrdinalIgnoreCase) ||
                                            connectionString.Contains("localhost", StringComparison.OrdinalIgnoreCase)))
            {
                warnings.Add("سلسلة اتصال الإنتاج تشير إلى خادم محلي أو قاعدة بيانات اختبار.");
            }

            // An exact case-insensitive match is required, so null, empty or any other value is an
            // error in production.
            if (!string.Equals(paymobEnvironmentKind, "Production", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("حساب مزود الدفع مضبوط على بيئة تجريبية في بيئة الإنتاج الفعلية.");
            }

            // The header must equal "https" exactly; a value such as "https,http" is rejected.
            if (!string.Equals(forwardedProtoHeader, "https", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("الاتصال بالخدمة لا يفرض بروتوكول HTTPS عبر موازن التحميل أو الخادم الوسيط (ST-44).");
            }

            if (!isCookieSecureEnforced)
            {
                errors.Add("ملفات تعريف الارتباط الخاصة بالجلسات لا تفرض خيار الحماية Secure.");
            }
        }

        bool isValid = errors.Count == 0;
        var report = isValid
            ? "تهيئة البيئة مطابقة للمعايير الأمنية المعتمدة."
            : $"تم رصد {errors.Count} أخطاء أمنية في تهيئة البيئة.";

        return new EnvironmentValidationResult(
            isValid,
            errors,
            warnings,
            report);
    }

    /// <summary>
    /// Blank input becomes an empty JSON object. The parse acts only as a validity gate and its
    /// document is discarded; redaction works on the original string. Any exception, whether from
    /// parsing or from redaction, returns a fixed placeholder object instead of the input.
    /// </summary>
    public static string SanitizeOperationalAlertMetadata(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return "{}";
        }

        try
        {
            using var document = JsonDocument.Parse(rawJson);
            return SecurityAuditAndComplianceRules.RedactSensitivePayload(rawJson);
        }
        catch
        {
            return "{\"redacted\": \"[محتوى حساس محجوب]\"}";
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive on four codes; any other value, null included, takes
    /// the discard arm and gets a generic Medium runbook that echoes the given code. Each runbook
    /// carries a code, title, severity, owner, two ordered step lists and an escalation rule.
    /// </summary>
    public static OperationalRunbook GetRunbookForIncident(string alertCode)
    {
        return alertCode switch
        {
            "PAYMENT_DESYNC" => new OperationalRunbook(
                "PAYMENT_DESYNC",
                "كتيب تشغيل: تعارض أو تأخر مطابقة دفع مزود نقاط البيع والبطاقات",
                "High",
                "مسؤول الفوترة ومسؤول عمليات المنصة",
                new[]
                {
                    "عزل محاولات الدفع المعلقة لنفس المعاملة ومنع إعادة المحاولة المزدوجة.",
                    "التحقق من حالة الدفتر وسجل المحطة والتأكد من عدم تسجيل إيراد مكرر.",
                    "مضاهاة مرجع العملية مع لوحة المزود المعتمدة في البيئة."
                },
                new[]
                {
                    "تنفيذ تسوية يدوية للدفتر عبر قيد عكسي أو قيد تحصيل مؤكد.",
                    "إشعار مدير المركز بنتيجة المطابقة البنكية وتحديث إيصال العميل.",
                    "توثيق المعرف البنكي في سجل التدقيق المالي."
                },
                "في حال تكرار الرفض لأكثر من 5 معاملات خلال ساعة، يُصعّد الحادث لمدير البنية التحتية فوراً."),

            "SYNC_QUEUE_SPIKE" => new OperationalRunbook(
                "SYNC_QUEUE_SPIKE",
                "كتيب تشغيل: تراكم طابور مزامنة المحطات وتجاوز الحد الآمن",
                "Medium",
                "مهندس المنصة ومسؤول الدعم الفني",
                new[]
                {
                    "فحص زمن استجابة خادم المزامنة وسرعة معالجة إيصالات العمليات.",
                    "التحقق من عدم وجود قفل تنافسي على جداول مراكز الصيانة.",
                    "تنبيه المحطات المتأخرة بالاعتماد على الحفظ المحلي لحين انخفاض الطابور."
                },
                new[]
                {
                    "زيادة عدد معالجي مهام المزامنة في الخلفية.",
                    "مراجعة العمليات المتعارضة والبت فيها بصلاحية مدير المركز.",
                    "التحقق من تفريغ الطابور وعودة زمن المزامنة إلى ما دون 60 ثانية."
                },
                "إذا تجاوز الطابور 2,000 عملية مؤجلة لأكثر من 15 دقيقة، يُفصل خادم العمال وتُعاد معالجة الدفعات بأولويات الفروع."),

            "BACKUP_STALL" => new OperationalRunbook(
                "BACKUP_STALL",
                "كتيب تشغيل: تعثر أو توقف مسار النسخ الاحتياطي المركزي",
                "Critical",
                "قائد العمليات وهندسة الاعتمادية (DevOps Lead)",
                new[]
                {
                    "التأكد من سلامة آخر لقطة ناجحة لقاعدة البيانات ومخزن الملفات ومفاتيح التشفير.",
                    "فحص سعة التخزين المستهدفة وحصص الحساب السحابي.",
                    "منع عمليات الترحيل أو التعديل الهيكلي لحين استقرار النسخ."
                },
                new[]
                {
                    "إعادة تشغيل مهمة النسخ المتسق وحساب بصمة التجزئة SHA-256.",
                    "إجراء فحص تجريبي سريع لسلامة البيانات في بيئة معزولة.",
                    "تأكيد استعادة نافذة RPO لتكون أقل من 15 دقيقة."
                },
                "في حال تجاوز التوقف ساعتين، يُعلن حادث من المستوى الأول (Sev-1) ويُستدعى قائد الفريق الهندسي."),

            "STATION_LOCKOUT" => new OperationalRunbook(
                "STATION_LOCKOUT",
                "كتيب تشغيل: تعطل عقد محطة أو إغلاقها الأمني غير المتوقع",
                "High",
                "مسؤول أمن المنصة ودعم المركز",
                new[]
                {
                    "التحقق من حالة اشتراك المركز وسريان العقد الزمني للمحطة.",
                    "مراجعة سجل أحداث الأمان لمعرفة سبب الإغلاق (تغيير توقيت، انتهاء عقد، أو قرار سحب).",
                    "التأكد من عدم التلاعب بملف المحطة المشفر محلياً."
                },
                new[]
                {
                    "إصدار رمز استعادة وتأهيل جديد للمحطة بتفويض مالك المركز.",
                    "مزامنة سلسلة التوقيت الموثوقة مع خادم المنصة.",
                    "استئناف عمل الكاشير والفني والتحقق من سلامة الأرقام المتسلسلة."
                },
                "إذا تكرر الإغلاق لأكثر من محطة في نفس المركز، يُفحص اتصال المركز وخادم التوثيق فوراً."),

            _ => new OperationalRunbook(
                alertCode,
                "كتيب تشغيل عام للحوادث التشغيلية",
                "Medium",
                "مشغل المنصة العام",
                new[] { "تثبيت نطاق الحادث ومعرف التتبع وعزل الكيان المتأثر." },
                new[] { "الرجوع لسجلات التدقيق وتطبيق المعالجة المناسبة وتوثيق الإغلاق." },
                "التصعيد لقائد الفريق في حال استمرار الأثر لأكثر من 30 دقيقة.")
        };
    }
}
