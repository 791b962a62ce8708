/*
 * Pure decision functions for a station's offline lease, with no I/O or shared state. The writing
 * cutoff is the earliest of the lease's end dates. CalculateReadCutoff adds a grace period to it,
 * and EvaluateLeaseOperationalStatus places a trusted clock reading against both cutoffs to give a
 * status. CanPerformAction and GetLocalizedLockReason then turn that status into a permission or
 * an Arabic message. The canonical payload builders render lease fields as a fixed pipe-delimited
 * string for signing and verification. ComputeTimeChainHash and ValidateTimeChainTransition link
 * trusted-time records into a hash chain and catch clock rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Dratelin.Rules.Security;

namespace Dratelin.Rules;

/// <summary>
/// Provides deterministic, pure-function business rules for operating modes, grace periods, cash lease windows, 
/// digital signature integrity, and time-chain rollback protection.
/// كل القواعد هنا تعمل كدوال نقية بدون أي اعتماد على MVC أو إطارات الاستضافة أو قواعد البيانات.
/// </summary>
public static class LeaseAndQuotaRules
{
    // 1) سقف الكتابة وحساب تواريخ الانتهاء الصارمة
    public static DateTimeOffset CalculateWritingCutoff(
        DateTimeOffset subscriptionEndsAtUtc,
        DateTimeOffset offlineLeaseExpiresAtUtc,
        DateTimeOffset? stationRevokedAtUtc = null,
        DateTimeOffset? workerExpiresAtUtc = null,
        DateTimeOffset? administrativeLockAtUtc = null)
    {
        // Starts from the earlier of subscription end and offline lease expiry. Each optional
        // limit that is present and earlier then lowers the cutoff. Example: subscription ends in
        // 10 days, lease in 5, worker expiry in 2 and no revocation or lock, giving a cutoff 2
        // days out. A null or later limit never moves it.
        var writingCutoffUtc = subscriptionEndsAtUtc < offlineLeaseExpiresAtUtc
            ? subscriptionEndsAtUtc
            : offlineLeaseExpiresAtUtc;

        if (stationRevokedAtUtc.HasValue && stationRevokedAtUtc.Value < writingCutoffUtc)
        {
            writingCutoffUtc = stationRevokedAtUtc.Value;
        }

        if (workerExpiresAtUtc.HasValue && workerExpiresAtUtc.Value < writingCutoffUtc)
        {
            writingCutoffUtc = workerExpiresAtUtc.Value;
        }

        if (administrativeLockAtUtc.HasValue && administrativeLockAtUtc.Value < writingCutoffUtc)
        {
            writingCutoffUtc = administrativeLockAtUtc.Value;
        }

        return writingCutoffUtc;
    }

    public static DateTimeOffset CalculateReadCutoff(
        DateTimeOffset writingCutoffUtc,
        TimeSpan? readGracePeriod = null)
    {
        // With no grace given, read access lasts 48 hours past the writing cutoff. With a grace of
        // TimeSpan.Zero, both cutoffs are equal, so ReadEligibleOnly can never be returned.
        var grace = readGracePeriod ?? TimeSpan.FromHours(48);
        return writingCutoffUtc.Add(grace);
    }

    // 2) تقييم الحالة التشغيلية للمحطة بناءً على الوقت الموثوق
    public static LeaseOperationalStatus EvaluateLeaseOperationalStatus(
        DateTimeOffset currentTrustedUtc,
        DateTimeOffset writingCutoffUtc,
        DateTimeOffset readCutoffUtc,
        bool isRevoked,
        bool isSuspended,
        bool isTimeTrusted)
    {
        // The order of checks decides which lock wins. An untrusted clock outranks revocation, and
        // revocation outranks the time windows, so a revoked station with a bad clock reports
        // TimeUntrustedLocked.
        if (!isTimeTrusted)
        {
            return LeaseOperationalStatus.TimeUntrustedLocked;
        }

        if (isRevoked || isSuspended)
        {
            return LeaseOperationalStatus.SecurityRevokedLocked;
        }

        // The comparisons are strict. At exactly the writing cutoff the status is already
        // ReadEligibleOnly, and at exactly the read cutoff it is ExpiredLocked.
        if (currentTrustedUtc < writingCutoffUtc)
        {
            return LeaseOperationalStatus.WritingAllowed;
        }

        if (currentTrustedUtc < readCutoffUtc)
        {
            return LeaseOperationalStatus.ReadEligibleOnly;
        }

        return LeaseOperationalStatus.ExpiredLocked;
    }

    /// <summary>
    /// Returns null only for WritingAllowed. Every other status, including values outside the named
    /// ones, gets an Arabic explanation.
    /// </summary>
    public static string? GetLocalizedLockReason(LeaseOperationalStatus status)
    {
        return status switch
        {
            LeaseOperationalStatus.WritingAllowed => null,
            LeaseOperationalStatus.ReadEligibleOnly => "انتهت فترة الكتابة المسموحة، النظام يعمل بوضع القراءة فقط لمراجعة الأجهزة وإعادة طباعة السندات المؤكدة.",
            LeaseOperationalStatus.ExpiredLocked => "انتهت صلاحية التفويض المحلي بالكامل، يرجى الاتصال بالإنترنت للتحقق والتجديد.",
            LeaseOperationalStatus.SecurityRevokedLocked => "تم تعليق أو سحب اعتماد المحطة لأسباب أمنية أو إدارية، يرجى مراجعة إدارة المنصة.",
            LeaseOperationalStatus.TimeUntrustedLocked => "تم رصد عدم اتساق في ساعة النظام أو تراجع في التوقيت، يرجى ضبط الساعة والاتصال بالإنترنت للتحقق.",
            _ => "التفويض المحلي غير متاح حاليًا."
        };
    }

    public static bool CanPerformAction(
        LeaseOperationalStatus status,
        string actionCode,
        IEnumerable<string>? allowedActions = null)
    {
        // A blank or null action code is refused before either the allow-list or the status is
        // consulted.
        if (string.IsNullOrWhiteSpace(actionCode))
        {
            return false;
        }

        var normalizedAction = actionCode.Trim().ToUpperInvariant();

        // 1. تحقق من قائمة الصلاحيات المعتمدة على التفويض الموقع (Best-Effort Offline)
        if (allowedActions != null)
        {
            // The allow-list applies only when one is passed. A non-null but empty list matches
            // nothing and so denies every action, while null skips this gate entirely. Entries are
            // trimmed and compared case-insensitively.
            var hasPermission = false;
            foreach (var action in allowedActions)
            {
                if (!string.IsNullOrWhiteSpace(action) && 
                    string.Equals(action.Trim(), normalizedAction, StringComparison.OrdinalIgnoreCase))
                {
                    hasPermission = true;
                    break;
                }
            }

            if (!hasPermission)
            {
                return false;
            }
        }

        // 2. تطبيق القيود التشغيلية بناءً على حالة الترخيص
        if (status == LeaseOperationalStatus.WritingAllowed)
        {
            return true;
        }

        // In read-only mode only the listed read and reprint codes pass. They are matched after
        // uppercasing, so " doc.reprint " counts as DOC.REPRINT.
        if (status == LeaseOperationalStatus.ReadEligibleOnly)
        {
            return normalizedAction switch
            {
                "REP.READ" => true,
                "DOC.READ" => true,
                "DOC.REPRINT" => true,
                "CUSTODY.READ" => true,
                "STA.READ" => true,
                "INV.READ" => true,
                "RPT.READ" => true,
                _ => false
            };
        }

        // SecurityRevokedLocked, TimeUntrustedLocked and ExpiredLocked deny everything, as does
        // any other status value.
        return false;
    }

    public static bool ValidateCashLimits(
        long transactionAmountMinor,
        long currentConsumedMinor,
        long maxPerOrderMinor,
        long maxWindowMinor,
        out string? errorMessageAr)
    {
        // A zero or negative amount passes with no message, because nothing is being taken in.
        if (transactionAmountMinor <= 0)
        {
            errorMessageAr = null;
            return true;
        }

        // A limit of zero or less disables that limit. Example: an amount of 15000 against a
        // per-order limit of 10000 fails and reports 150.00 and 100.00, because minor units are
        // shown divided by 100.
        if (maxPerOrderMinor > 0 && transactionAmountMinor > maxPerOrderMinor)
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            errorMessageAr = string.Create(ic, $"مبلغ العملية ({transactionAmountMinor / 100.0:F2}) يتجاوز الحد الأقصى للنقدية في العملية الواحدة ({maxPerOrderMinor / 100.0:F2}).");
            return false;
        }

        // The sum is checked, so consumed plus amount overflowing a long throws OverflowException
        // instead of wrapping past the window limit.
        if (maxWindowMinor > 0 && checked(currentConsumedMinor + transactionAmountMinor) > maxWindowMinor)
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            errorMessageAr = string.Create(ic, $"إجمالي النقدية ({(currentConsumedMinor + transactionAmountMinor) / 100.0:F2}) يتجاوز السقف الإجمالي المحدد لنافذة المحطة ({maxWindowMinor / 100.0:F2}).");
            return false;
        }

        errorMessageAr = null;
        return true;
    }

    // 3) دوال مساعدة لبناء الحمولة الموقعة والتوقيع الرقمي
    public static string CanonicalizeAllowedActions(IEnumerable<string>? allowedActions)
    {
        // Null yields an empty string, and so does a list with only blank entries. The payload
        // therefore cannot tell the two apart.
        if (allowedActions == null)
        {
            return string.Empty;
        }

        // Entries are trimmed, uppercased, de-duplicated and sorted ordinally, so input order and
        // casing do not change the signed text. Example: [" rep.read", "DOC.READ", "rep.read", ""]
        // becomes "DOC.READ,REP.READ".
        return string.Join(',', allowedActions
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim().ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(a => a, StringComparer.Ordinal));
    }

    public static string BuildCanonicalLeasePayload(
        Guid leaseId,
        Guid tenantId,
        Guid branchId,
        Guid stationId,
        string stationEpoch,
        string leaseKind,
        string keyId,
        long policyVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset subscriptionEndsAtUtc,
        DateTimeOffset offlineLeaseExpiresAtUtc,
        DateTimeOffset writingCutoffUtc,
        DateTimeOffset readCutoffUtc,
        long maxCashPerOrderMinor,
        long maxCashWindowMinor,
        IEnumerable<string>? allowedActions = null)
    {
        var allowedJoined = CanonicalizeAllowedActions(allowedActions);

        // Converting to UTC makes the round-trip "O" format always print a +00:00 offset. The same
        // instant given with different offsets therefore yields identical payload text.
        var issuedAt = issuedAtUtc.ToUniversalTime();
        var subEnds = subscriptionEndsAtUtc.ToUniversalTime();
        var offEnds = offlineLeaseExpiresAtUtc.ToUniversalTime();
        var writeCut = writingCutoffUtc.ToUniversalTime();
        var readCut = readCutoffUtc.ToUniversalTime();

        // Whole hours from issue to offline expiry, clamped at zero. Math.Round on a double rounds
        // midpoints to even, so 72.4 hours gives 72 and 72.5 gives 72.
        var graceHours = (int)Math.Max(0, Math.Round((offEnds - issuedAt).TotalHours));

        // The field order and separators are the contract. Signer and verifier must build
        // byte-identical strings, so adding, reordering or reformatting a field breaks every
        // existing signature.
        return FormattableString.Invariant(
            $"{leaseId:D}|{tenantId:D}|{branchId:D}|{stationId:D}|{stationEpoch.Trim()}|{leaseKind.Trim()}|{keyId.Trim()}|{policyVersion}|{issuedAt:O}|{subEnds:O}|{offEnds:O}|{writeCut:O}|{readCut:O}|{graceHours}|{maxCashPerOrderMinor}|{maxCashWindowMinor}|{allowedJoined}");
    }

    public static string BuildCanonicalLeasePayloadV2(
        Guid leaseId,
        Guid tenantId,
        Guid branchId,
        Guid stationId,
        string stationEpoch,
        string leaseKind,
        string keyId,
        long policyVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset subscriptionEndsAtUtc,
        DateTimeOffset offlineLeaseExpiresAtUtc,
        DateTimeOffset writingCutoffUtc,
        DateTimeOffset readCutoffUtc,
        long maxCashPerOrderMinor,
        long maxCashWindowMinor,
        IEnumerable<string>? allowedActions,
        Guid? workerId,
        string operationalStatus,
        decimal allocatedStockQuantity)
    {
        // The V2 payload is the full V1 string with three more pipe-separated fields appended.
        // Anything that changes V1 output also changes V2.
        var v1Base = BuildCanonicalLeasePayload(
            leaseId, tenantId, branchId, stationId, stationEpoch, leaseKind, keyId, policyVersion,
            issuedAtUtc, subscriptionEndsAtUtc, offlineLeaseExpiresAtUtc,
            writingCutoffUtc, readCutoffUtc, maxCashPerOrderMinor, maxCashWindowMinor, allowedActions);

        // A missing or empty worker id both render as an empty field.
        var workerIdStr = workerId.HasValue && workerId.Value != Guid.Empty
            ? workerId.Value.ToString("D")
            : string.Empty;

        // A blank status is replaced by the text of LeaseOperationalStatus.WritingAllowed, so
        // blank and explicit WritingAllowed sign identically.
        var opStatus = string.IsNullOrWhiteSpace(operationalStatus) ? LeaseOperationalStatus.WritingAllowed.ToString() : operationalStatus.Trim();
        // Negative stock is clamped to zero, then rounded half away from zero to four places with
        // a fixed four-digit format. For example, 2.5 gives "2.5000" and 1.23455 gives "1.2346".
        var stockQty = Math.Round(Math.Max(0m, allocatedStockQuantity), 4, MidpointRounding.AwayFromZero)
            .ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);

        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{v1Base}|{workerIdStr}|{opStatus}|{stockQty}");
    }

    public static string SignLeasePayload(string canonicalPayload, string privateKeyPem)
    {
        // Signing and verification are handed to StationLeaseEcdsaCrypto. The same canonical
        // string must be passed to both.
        return StationLeaseEcdsaCrypto.SignCanonicalPayload(canonicalPayload, privateKeyPem);
    }

    public static bool VerifyLeaseSignature(string canonicalPayload, string signatureBase64, string trustedPublicKeyPem)
    {
        return StationLeaseEcdsaCrypto.VerifyCanonicalSignature(canonicalPayload, signatureBase64, trustedPublicKeyPem);
    }

    // 4) دوال Hash Chain وتوقيع التسلسل الزمني (TrustedTimeRecord)
    public static string ComputeTimeChainHash(
        long sequenceIndex,
        DateTimeOffset recordedAtUtc,
        long monotonicTicks,
        string? sessionId,
        string? previousHash)
    {
        // Each record's hash covers the previous record's hash, so changing any earlier record
        // changes every later hash. A null session id or previous hash is hashed as an empty
        // field.
        return StationRules.CalculateSha256Checksum(
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{sequenceIndex}|{recordedAtUtc:O}|{monotonicTicks}|{sessionId?.Trim() ?? string.Empty}|{previousHash?.Trim() ?? string.Empty}")
        );
    }

    public static bool ValidateTimeChainTransition(
        TrustedTimeRecord previousState,
        DateTimeOffset currentUtc,
        long currentMonotonicTicks,
        string? currentSessionId,
        out string? failureReason)
    {
        ArgumentNullException.ThrowIfNull(previousState);

        // Fails when the wall clock is earlier than the last recorded time. An equal time is
        // accepted.
        if (currentUtc < previousState.RecordedAtUtc)
        {
            failureReason = "تم اكتشاف تراجع في ساعة النظام (Clock rollback).";
            return false;
        }

        // Monotonic ticks are compared only within the same session, matched ordinally, with two
        // null ids counting as equal. After a session change the ticks may start lower without
        // failing.
        if (string.Equals(previousState.SessionId, currentSessionId, StringComparison.Ordinal) &&
            currentMonotonicTicks < previousState.MonotonicTicks)
        {
            failureReason = "تم اكتشاف خلل في تسلسل المؤقت الرتيب للجلسة.";
            return false;
        }

        failureReason = null;
        return true;
    }
}
