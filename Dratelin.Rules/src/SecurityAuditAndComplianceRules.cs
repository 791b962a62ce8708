/*
 * Redacts secret-named JSON properties and card-number-like or JWT-like text from audit payloads,
 * maps audit event type codes to Arabic labels, runs a sliding-window attempt limiter, and checks
 * audit search date ranges. RedactSensitivePayload parses the JSON, walks the tree with
 * RedactNodeRecursive, serializes it, and then runs both regexes over the resulting text. Input
 * that fails to parse goes through the regexes only and is wrapped in a Content object. The
 * limiter's state is the caller-owned concurrent dictionary of per-key timestamp lists, and each
 * list is locked while it is read or changed. The other members are pure functions of their
 * arguments.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratelin.Rules;

/// <summary>
/// Immutable data class encapsulating rate limiting results for security audit logs.
/// </summary>
public readonly record struct RateLimitEvaluation(
    bool IsAllowed,
    int CurrentCount,
    int MaxAllowed,
    int RetryAfterSeconds,
    string? ErrorMessageAr);

/// <summary>
/// Pure, deterministic business rules for security, data privacy (PII/PCI DSS masking), 
/// access rate limiting, and audit date bounds. Decoupled from ASP.NET Core and I/O to ensure 100% testable correctness.
/// </summary>
public static partial class SecurityAuditAndComplianceRules
{
    /// <summary>
    /// Both key-based redaction and the regex passes insert this one value, so masked content looks
    /// the same whichever path hid it.
    /// </summary>
    private const string RedactedReplacement = "[محتوى حساس محجوب]"; // Sensitive content redacted

    /// <summary>
    /// This caps the number of distinct client keys in the tracker. When the cap is reached and a
    /// new key arrives, EvaluateRateLimit first drops keys with no attempts inside the window, then
    /// removes further keys until one slot is free.
    /// </summary>
    public const int MaxRateLimitTrackerEntries = 10000;

    // Hashset of sensitive property names (case-insensitive) to be deeply redacted.
    private static readonly HashSet<string> SensitiveKeyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "passcode",
        "secret",
        "secretKey",
        "token",
        "rawToken",
        "refreshToken",
        "bearerToken",
        "cvv",
        "cvc",
        "cardNumber",
        "pan",
        "pin",
        "unlockSecret",
        "devicePasscode",
        "privateKey",
        "clientSecret",
        "apiKey",
        "authorization",
        "cookie",
        "sessionId"
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Regex matching 13-to-19 digit sequences (with optional spaces or hyphens) potentially representing Credit Card PANs.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d(?:[ -]?\d){12,18}(?!\d)", RegexOptions.CultureInvariant, 100)]
    private static partial Regex CreditCardRegex();

    /// <summary>
    /// Regex matching standard JWT tokens containing three base64url-encoded segments delimited by dots.
    /// </summary>
    [GeneratedRegex(@"\b(?:eyJ[a-zA-Z0-9_-]{10,}\.[a-zA-Z0-9_-]{10,}\.[a-zA-Z0-9_-]{10,})\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex JwtRegex();

    /// <summary>
    /// Deeply redacts sensitive credentials and secrets from JSON audit snapshots while preserving safe business analytical metadata.
    /// </summary>
    /// <param name="rawJson">Raw JSON string of the payload.</param>
    /// <returns>Redacted JSON string preserving structure and safe fields.</returns>
    public static string RedactSensitivePayload(string? rawJson)
    {
        // Null, empty or whitespace-only input returns an empty JSON object rather than throwing.
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return "{}";
        }

        try
        {
            // A JSON literal null parses to a null node. Malformed text throws JsonException,
            // which the fallback below handles.
            var node = JsonNode.Parse(rawJson);
            if (node is null)
            {
                return "{}";
            }

            // Key-based redaction runs on the parsed tree before the regex passes, so the whole
            // value under a secret-named property is replaced whatever its type, including nested
            // objects and arrays.
            RedactNodeRecursive(node);
            var serialized = node.ToJsonString(JsonOptions);
            // The regex passes run on the serialized string, so they also mask matches inside
            // property names, non-sensitive values and numbers. For example, "4111 1111 1111 1111"
            // matches: one digit followed by 12 to 18 digits, each optionally preceded by a space
            // or hyphen. A bare run of 20 digits does not match, because the lookarounds forbid a
            // neighbouring digit. Each regex has a 100 ms timeout, and RegexMatchTimeoutException
            // is not caught by the JsonException handler.
            serialized = CreditCardRegex().Replace(serialized, RedactedReplacement);
            // A JWT match needs three dot-separated base64url segments of at least 10 characters
            // each, with the first starting with eyJ.
            serialized = JwtRegex().Replace(serialized, RedactedReplacement);

            return serialized;
        }
        catch (JsonException)
        {
            // Fallback: treat as text and mask sensitive tokens via regex if not valid JSON
            var redactedText = CreditCardRegex().Replace(rawJson, RedactedReplacement);
            redactedText = JwtRegex().Replace(redactedText, RedactedReplacement);
            // The masked text is wrapped as {"Content": ...}, so the non-JSON path also returns a
            // JSON object string.
            return JsonSerializer.Serialize(new { Content = redactedText }, JsonOptions);
        }
    }

    /// <summary>
    /// The node is changed in place. Object properties whose names are in SensitiveKeyNames
    /// (matched case-insensitively) get the redaction string and are not descended into. Other
    /// non-null property values and array items are recursed into, and scalars are left as they
    /// are. Recursion depth equals the JSON nesting depth.
    /// </summary>
    private static void RedactNodeRecursive(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Matching keys are collected during the loop and assigned afterwards, so the object
            // is not modified while it is being enumerated.
            var keysToRedact = new List<string>();
            foreach (var kvp in obj)
            {
                if (SensitiveKeyNames.Contains(kvp.Key))
                {
                    keysToRedact.Add(kvp.Key);
                }
                else if (kvp.Value is not null)
                {
                    RedactNodeRecursive(kvp.Value);
                }
            }

            foreach (var key in keysToRedact)
            {
                // The whole value is replaced. For example, in
                // {"user":{"Token":{"a":1},"name":"x"}} the object under Token becomes the
                // redaction string, while name is kept.
                obj[key] = RedactedReplacement;
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr)
            {
                if (item is not null)
                {
                    RedactNodeRecursive(item);
                }
            }
        }
    }

    /// <summary>
    /// Translates raw enterprise operational audit event type constants into clear, professional Arabic.
    /// </summary>
    /// <param name="eventType">Event type key (e.g. REVOKE.STATION, USER_LOGIN_SUCCESS, REPAIRS.ORDER.DELIVER.V1).</param>
    /// <returns>Descriptive Arabic label.</returns>
    public static string TranslateEventTypeAr(string eventType)
    {
        // Null, empty or whitespace codes throw. Leading and trailing spaces and letter case are
        // ignored, because the code is trimmed and upper-cased with the invariant culture.
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        var normalized = eventType.Trim().ToUpperInvariant();

        // Exact codes are matched first, then prefix arms in the order written, so PLT_CENTER_
        // must stay ahead of PLT_. For example, "plt_center_foo" becomes PLT_CENTER_FOO, misses
        // every exact arm, and gets the center-status label rather than the general platform one.
        // Codes with no listed prefix get the final generic label.
        return normalized switch
        {
            "USER_LOGIN_SUCCESS" or "AUTH.LOGIN.SUCCESS.V1" => "تسجيل دخول ناجح",
            "USER_LOGIN_FAILED" or "AUTH.LOGIN.FAILED.V1" => "محاولة دخول فاشلة",
            "USER_LOGOUT" or "AUTH.LOGOUT.V1" => "تسجيل خروج",
            "PASSWORD_RESET_REQUEST" or "AUTH.RECOVERY.REQUEST.V1" => "طلب استعادة كلمة المرور",

            "ORG.ROLE.ASSIGN.V1" or "ROLE_ASSIGNED" => "تعيين دور وظيفي لمستخدم",
            "ORG.ROLE.REVOKE.V1" or "ROLE_REVOKED" => "سحب دور وظيفي من مستخدم",

            "DEVICE_PASSCODE_REVEAL" or "REPAIRS.DEVICE.PASSCODE_REVEAL.V1" => "استعراض رمز فتح جهاز العميل",
            "PRICE_FLOOR_OVERRIDE" or "POS.PRICE_FLOOR.OVERRIDE.V1" or "REPAIRS.PRICE_FLOOR.OVERRIDE.V1" => "تجاوز معتمد لأرضية السعر",
            "ORDER_STATUS_CHANGED" or "REPAIRS.ORDER.TRANSITION.V1" or "REPAIRS.ORDER.STATUS_CHANGE.V1" => "تغيير حالة أمر الإصلاح",
            "REPAIRS.ORDER.CREATE.V1" => "استلام جهاز وإنشاء أمر صيانة",
            "REPAIRS.ORDER.DELIVER.V1" => "تسليم جهاز وإغلاق أمر الصيانة",
            "FINANCE.CASH.VOUCHER.CREATE.V1" or "PAYMENT_RECORDED" or "FINANCE.RECEIVABLE.COLLECT.V1" => "تسجيل دفعة نقدية أو إلكترونية",
            "POS.SALE.RETURN.V1" or "FINANCE.CASH.REFUND.V1" or "PAYMENT_REFUNDED" => "استرداد مالي لدفعة سابقة",
            "FINANCE.CASH.EXPENSE.CREATE.V1" => "تسجيل مصروف نقدي",
            "FINANCE.CASH.EXPENSE.APPROVE.V1" => "اعتماد مصروف تشغيلي",
            "FINANCE.CASH.SHIFT.OPEN.V1" => "فتح وردية خزينة",
            "FINANCE.CASH.SHIFT.CLOSE.V1" => "إغلاق ومطابقة وردية خزينة",
            "FINANCE.CASH.TRANSFER.CREATE.V1" => "تحويل نقدي بين الصناديق",

            "BATCH_POSTED" or "FINANCE.LEDGER.BATCH.POST.V1" => "ترحيل قيد محاسبي يومي",
            "BATCH_REVERSED" or "FINANCE.LEDGER.BATCH.REVERSE.V1" => "عكس قيد محاسبي معتمد",

            "POS.SALE.COMPLETE.V1" => "إتمام عملية بيع سريعة",
            "INVENTORY.ITEM.CREATE.V1" or "INVENTORY.ITEM.UPDATE.V1" => "تحديث صنف مخزني",
            "INVENTORY.STOCK.ADJUST.V1" or "INVENTORY.COUNT.SETTLE.V1" => "تسوية جرد ومخزون",
            "PURCHASING.INVOICE.RECEIVE.V1" => "استلام فاتورة مشتريات",

            "ORG.BRANCH.CREATE.V1" or "ORG.BRANCH.UPDATE.V1" => "تحديث بيانات فرع",
            "ORG.MEMBER.INVITE.V1" => "إرسال دعوة انضمام موظف",
            "ORG.STATION.PIN.SET.V1" => "تحديث رمز الدخول السريع للمحطة",
            "DATA_EXPORT_REQUESTED" or "REPORTS.EXPORT.CREATE.V1" => "طلب تصدير بيانات تشغيلية",

            "STATION_REGISTERED" or "ORG.STATION.REGISTER.V1" => "تسجيل محطة عمل جديدة",
            "ORG.STATION.DEACTIVATE.V1" or "STATION_DEACTIVATED" => "إلغاء تفعيل محطة عمل",
            "CRM.CUSTOMER.MERGE.V1" or "CUSTOMER_MERGED" => "دمج سجلات عميلين",
            "CENTER_LIFECYCLE_CHANGED" or "ORG.CENTER.LIFECYCLE.V1" => "تعديل حالة دورة حياة المركز",

            "PLT_ADMIN_INVITE" => "دعوة مشغل جديد للمنصة",
            "PLT_ADMIN_ENABLE" => "تفعيل حساب مشغل بالمنصة",
            "PLT_ADMIN_DISABLE" => "تعطيل حساب مشغل بالمنصة",
            "PLT_ADMIN_MFA_RESET" => "إعادة ضبط التحقق الثنائي لمشغل",
            "PLT_ADMIN_ROLE_ASSIGN" => "تحديث أدوار وصلاحيات مشغل",
            "PLT_ADMIN_TEMP_PASS_REGENERATED" => "إعادة توليد كلمة مرور مؤقتة لمشغل",
            "PLT_CENTER_ARCHIVE" => "أرشفة مركز مشترك",
            "PLT_CENTER_SUSPEND" => "إيقاف خدمة مركز مشترك",
            "PLT_CENTER_RESTORE" or "PLT_CENTER_RESUME" or "PLT_CENTER_ACTIVATE" => "إعادة تفعيل مركز مشترك",
            "PLT_CENTER_READ_ONLY" or "PLT_CENTER_READONLY" => "تحويل مركز إلى وضع القراءة فقط",
            "PLT_PURGE_REQUEST" => "طلب حذف نهائي لبيانات مؤرشفة",
            "PLT_PURGE_REJECT" => "رفض طلب حذف نهائي لبيانات",
            "PLT_PURGE_COMPLETE" => "إتمام حذف نهائي لبيانات مؤرشفة",
            "PLT_STATION_REVOKE" => "سحب تفويض محطة عمل مكتبية",
            "PLT_SUPPORT_GRANT_APPROVE" => "اعتماد تصريح دعم فني مؤقت",
            "PLT_SUPPORT_GRANT_REVOKE" => "سحب تصريح دعم فني مؤقت",
            "PLT_SUPPORT_TICKET_UPDATE" => "تحديث حالة تذكرة دعم فني",
            "PARTNER_CREATED" => "إضافة شريك أو مندوب إحالة",
            "PARTNER_UPDATED" => "تعديل بيانات شريك إحالة",
            "PARTNER_REFERRAL_LINKED" => "ربط مركز بشريك إحالة",
            "PARTNER_PAYOUT_CREATED" => "إنشاء دفعة صرف عمولات شريك",
            "PARTNER_PAYOUT_PAID" => "اعتماد وصرف عمولات شريك",
            "PARTNER_PAYOUT_REJECTED" => "رفض دفعة صرف عمولات شريك",
            "CENTER_TRIAL_EXTENDED" => "تمديد الفترة التجريبية لمركز",
            "CENTER_FEATURES_UPDATED" => "تحديث أعلام وميزات مركز",
            "CENTER_SUBSCRIPTION_MANUAL_ACTIVATE" => "تفعيل اشتراك مركز يدوياً",
            "MESSAGING_HUB_SETTINGS_UPDATED" => "تحديث إعدادات مركز المراسلة وOTP",
            "MESSAGING_HUB_TEST_OTP" => "اختبار إرسال رسالة تحقق OTP",
            "PUBLIC_SITE_SETTINGS_UPDATED" => "تحديث الشريط الإعلاني وقنوات الموقع",
            "POLICY_REVOCATION_ISSUED" => "سحب صلاحية أمنية فوري",

            _ when normalized.StartsWith("PLT_CENTER_", StringComparison.Ordinal) => "تحديث حالة مركز مشترك",
            _ when normalized.StartsWith("PLT_", StringComparison.Ordinal) => "إجراء سيادي بإدارة المنصة",
            _ when normalized.StartsWith("FINANCE.", StringComparison.Ordinal) => "عملية مالية وخزينة موثقة",
            _ when normalized.StartsWith("REPAIRS.", StringComparison.Ordinal) => "إجراء صيانة موثق",
            _ when normalized.StartsWith("POS.", StringComparison.Ordinal) => "عملية نقطة بيع موثقة",
            _ when normalized.StartsWith("INVENTORY.", StringComparison.Ordinal) => "حركة مخزون وجرد موثقة",
            _ when normalized.StartsWith("PURCHASING.", StringComparison.Ordinal) => "إجراء مشتريات وموردين",
            _ when normalized.StartsWith("ORG.", StringComparison.Ordinal) => "تحديث إداري بالمركز",
            _ when normalized.StartsWith("BILLING.", StringComparison.Ordinal) => "تحديث الاشتراك والفوترة",
            _ when normalized.StartsWith("AUTH.", StringComparison.Ordinal) => "حدث أمان ودخول",
            _ => "إجراء تشغيلي موثق"
        };
    }

    /// <summary>
    /// Core deterministic rate limiter evaluation module for brute-force login request mitigation.
    /// </summary>
    /// <param name="tracker">Concurrent thread-safe dictionary instance tracking request logs.</param>
    /// <param name="clientKey">Key identifying the client/IP/User.</param>
    /// <param name="maxAttempts">Maximum limit of requests per window.</param>
    /// <param name="window">The sliding duration bound.</param>
    /// <param name="nowUtc">Current UTC clock instant.</param>
    /// <returns>Rate limit evaluation outcome.</returns>
    public static RateLimitEvaluation EvaluateRateLimit(
        ConcurrentDictionary<string, List<DateTimeOffset>> tracker,
        string clientKey,
        int maxAttempts,
        TimeSpan window,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(tracker);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientKey);
        // A non-positive limit or window throws, so at least one attempt is always allowed and the
        // window arithmetic below works on a positive span.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maxAttempts, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);

        // Stamps strictly earlier than cutoff are expired. A stamp exactly at cutoff still counts.
        var cutoff = nowUtc - window;

        // Resource exhaustion mitigation: prune the tracker when it is full and the client is new
        if (tracker.Count >= MaxRateLimitTrackerEntries && !tracker.ContainsKey(clientKey))
        {
            // Pruning runs only when the tracker is full and the key is new. Each list is locked
            // while expired stamps are removed, using the same lock as the per-key path below.
            var emptyKeys = new List<string>();
            foreach (var kvp in tracker)
            {
                lock (kvp.Value)
                {
                    kvp.Value.RemoveAll(t => t < cutoff);
                    if (kvp.Value.Count == 0)
                    {
                        emptyKeys.Add(kvp.Key);
                    }
                }
            }

            // Keys emptied above are removed in a second pass. A TryRemove that finds the key
            // already gone is ignored.
            foreach (var key in emptyKeys)
            {
                tracker.TryRemove(key, out _);
            }

            // If every key still has live attempts, keys are dropped in the dictionary's
            // unspecified enumeration order, together with their histories. For example, with
            // 10000 entries, keysToRemove = 10000 - 10000 + 1 = 1, so one key is evicted to make
            // room for the new client.
            if (tracker.Count >= MaxRateLimitTrackerEntries)
            {
                var keysToRemove = tracker.Count - MaxRateLimitTrackerEntries + 1;
                foreach (var key in tracker.Keys)
                {
                    if (keysToRemove <= 0) break;
                    if (tracker.TryRemove(key, out _))
                    {
                        keysToRemove--;
                    }
                }
            }
        }

        // Under contention GetOrAdd may run the factory more than once, but only one list is
        // stored and returned. Every caller for a key therefore locks the same instance.
        var attemptsList = tracker.GetOrAdd(clientKey, _ => new List<DateTimeOffset>());
        // The list itself is the lock, so pruning, counting and appending for one key happen
        // atomically with respect to other calls for that key.
        lock (attemptsList)
        {
            // Prune expired attempts
            attemptsList.RemoveAll(t => t < cutoff);

            // Rejected attempts are not recorded, so retries made while blocked do not extend the
            // block.
            if (attemptsList.Count >= maxAttempts)
            {
                // attemptsList[0] is the earliest added stamp still in the window, and the wait
                // lasts until it leaves the window. For example, with a 15-minute window, oldest
                // stamp 10:00:00 and now 10:05:30.4, the wait is 569.6 s, reported as 570 after
                // the ceiling.
                var retryWait = attemptsList[0] + window - nowUtc;
                if (retryWait < TimeSpan.Zero)
                {
                    retryWait = TimeSpan.FromSeconds(1);
                }

                // The message rounds the window's minutes to a whole number, so a 100-second
                // window is shown as 2 minutes.
                return new RateLimitEvaluation(
                    IsAllowed: false,
                    CurrentCount: attemptsList.Count,
                    MaxAllowed: maxAttempts,
                    RetryAfterSeconds: (int)Math.Ceiling(retryWait.TotalSeconds),
                    ErrorMessageAr: $"تم تجاوز الحد الأقصى للمحاولات ({maxAttempts} خلال {window.TotalMinutes:0} دقيقة). يرجى الانتظار والمحاولة لاحقاً.");
            }

            // Only allowed attempts are stamped, and CurrentCount includes this one. With
            // maxAttempts 5 and four live stamps, the call is allowed and reports 5, and the next
            // call within the window is rejected.
            attemptsList.Add(nowUtc);
            return new RateLimitEvaluation(
                IsAllowed: true,
                CurrentCount: attemptsList.Count,
                MaxAllowed: maxAttempts,
                RetryAfterSeconds: 0,
                ErrorMessageAr: null);
        }
    }

    /// <summary>
    /// Validates audit search query date bounds to ensure maximum lookback window constraints (max 90 days)
    /// and temporal sanity.
    /// </summary>
    /// <param name="fromUtc">Optional search window start mapped to UTC.</param>
    /// <param name="toUtc">Optional search window end mapped to UTC.</param>
    /// <param name="currentUtc">Fallback current system UTC wall clock.</param>
    /// <returns>Normalized UTC start, UTC end, validity flag, and validation errors.</returns>
    public static (DateTimeOffset ResolvedFrom, DateTimeOffset ResolvedTo, bool IsValid, string? ErrorAr) ValidateAuditDateRange(
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        DateTimeOffset currentUtc)
    {
        // A missing end defaults to currentUtc, and a missing start to 30 days before the resolved
        // end. A query with neither bound therefore covers the 30 days ending now.
        var resolvedTo = toUtc ?? currentUtc;
        var resolvedFrom = fromUtc ?? resolvedTo.AddDays(-30);

        // Equal bounds are accepted. Invalid results still return the resolved bounds, so callers
        // can echo them.
        if (resolvedFrom > resolvedTo)
        {
            return (resolvedFrom, resolvedTo, false, "تاريخ بداية البحث لا يمكن أن يكون أحدث من تاريخ النهاية.");
        }

        // TotalDays is fractional. A span of 90 days and 1 hour gives about 90.04 and fails, while
        // exactly 90 days passes. Neither bound is compared with currentUtc, so ranges in the
        // future are accepted.
        var daysRange = (resolvedTo - resolvedFrom).TotalDays;
        if (daysRange > 90.0)
        {
            return (resolvedFrom, resolvedTo, false, "الحد الأقصى لنطاق البحث في سجل التدقيق هو 90 يوماً.");
        }

        return (resolvedFrom, resolvedTo, true, null);
    }
}
