/*
 * Decides whether a station may record new writes by taking the earliest of five limits and
 * comparing it with a trusted "now" from a TrustedTimeEvaluationResult. The limits are
 * subscription end, station grant, worker grant, last online validation plus the offline window,
 * and an optional revocation. Time-chain tampering and clock rollback are checked first and lock
 * writes whatever the limits say. A revocation that has passed comes next, then the earliest
 * limit. Every decision returned sets PreservesPendingLocalQueue to true, and only the final path
 * allows new writes.
 */
namespace Dratelin.Rules;

/// <summary>
/// Calculates station write decisions based on subscription, grants, offline window, and time-chain status.
/// </summary>
public static class OfflineWriteCutoffCalculator
{
    /// <summary>
    /// Maximum allowed offline working window duration (48 hours / 2 days).
    /// Exceeded window locks new writes until online reconciliation.
    /// </summary>
    public static readonly TimeSpan MaxAllowedOfflineWindow = TimeSpan.FromHours(48);

    /// <summary>
    /// Evaluates station write permission decision based on lease policy and trusted time.
    /// </summary>
    /// <param name="timeResult">Current trusted time evaluation result.</param>
    /// <param name="policy">Current station lease policy.</param>
    /// <returns>Decision with write lock status and Arabic diagnostic message.</returns>
    public static StationWriteDecision Evaluate(
        TrustedTimeEvaluationResult timeResult,
        StationLeasePolicySnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(timeResult);
        ArgumentNullException.ThrowIfNull(policy);

        // The window must lie in (0, 48h]; zero, negative or longer windows throw instead of
        // producing a decision.
        if (policy.AllowedOfflineWindow <= TimeSpan.Zero ||
            policy.AllowedOfflineWindow > MaxAllowedOfflineWindow)
        {
            throw new ArgumentOutOfRangeException(
                nameof(policy),
                "AllowedOfflineWindow must be greater than zero and at most 48 hours.");
        }

        var subscriptionEndsUtc = policy.SubscriptionEndsAtUtc.ToUniversalTime();
        var lastOnlineUtc = policy.LastOnlineValidationUtc.ToUniversalTime();
        // For example, a last online validation at 08:00 with a 24h window gives an offline expiry
        // of 08:00 the next day.
        var offlineWindowExpiresUtc = lastOnlineUtc + policy.AllowedOfflineWindow;
        var stationGrantExpiresUtc = policy.StationGrantExpiresAtUtc.ToUniversalTime();
        var workerGrantExpiresUtc = policy.WorkerGrantExpiresAtUtc.ToUniversalTime();
        var revocationUtc = policy.KnownRevocationAtUtc?.ToUniversalTime();

        // Establish effective cutoff as minimum of all active constraints
        var effectiveCutoffUtc = subscriptionEndsUtc;
        // Each later limit replaces the cutoff only when it is strictly earlier, so on a tie the
        // reason checked first wins in this order: subscription, station grant, worker grant,
        // offline window.
        var dominantReason = StationWriteLockReason.SubscriptionExpired;

        if (stationGrantExpiresUtc < effectiveCutoffUtc)
        {
            effectiveCutoffUtc = stationGrantExpiresUtc;
            dominantReason = StationWriteLockReason.StationGrantExpired;
        }

        if (workerGrantExpiresUtc < effectiveCutoffUtc)
        {
            effectiveCutoffUtc = workerGrantExpiresUtc;
            dominantReason = StationWriteLockReason.WorkerGrantExpired;
        }

        if (offlineWindowExpiresUtc < effectiveCutoffUtc)
        {
            effectiveCutoffUtc = offlineWindowExpiresUtc;
            dominantReason = StationWriteLockReason.OfflineWindowExpired;
        }

        // The comparison here is <=, so a revocation equal to the current cutoff takes over the
        // reason. A revocation that has not yet arrived still pulls the cutoff earlier.
        if (revocationUtc is not null && revocationUtc.Value <= effectiveCutoffUtc)
        {
            effectiveCutoffUtc = revocationUtc.Value;
            dominantReason = StationWriteLockReason.RevokedSecurityGrant;
        }

        // All remaining comparisons use the evaluator's effective time, not the device clock.
        var nowUtc = timeResult.EffectiveUtcNow.ToUniversalTime();

        // Time integrity failures: never allow new writes, but never blocks local queue or sync
        if (timeResult.Status == TrustedTimeStatus.TamperedChainDetected)
        {
            // A broken chain locks writes without looking at the limits. The evaluator's own
            // diagnostic is preferred over the fallback text.
            return new StationWriteDecision(
                CanExecuteNewWrites: false,
                PreservesPendingLocalQueue: true,
                LockReason: StationWriteLockReason.TamperedTimeChain,
                EffectiveCutoffUtc: effectiveCutoffUtc,
                EvaluatedAtUtc: nowUtc,
                UserMessageAr: timeResult.DiagnosticReasonAr ??
                               "تعذر التحقق من سجل التوقيت المحلي؛ يلزم الاتصال بالإنترنت قبل إضافة " +
                               "عمليات جديدة مع حفظ جميع العمليات المعلقة.");
        }

        // The order matters: tampering is reported ahead of rollback when deciding which lock
        // reason the caller sees.
        if (timeResult.Status == TrustedTimeStatus.ClockRollbackDetected)
        {
            return new StationWriteDecision(
                CanExecuteNewWrites: false,
                PreservesPendingLocalQueue: true,
                LockReason: StationWriteLockReason.UntrustedClockRollback,
                EffectiveCutoffUtc: effectiveCutoffUtc,
                EvaluatedAtUtc: nowUtc,
                UserMessageAr: timeResult.DiagnosticReasonAr ??
                               "تم إيقاف تسجيل العمليات الجديدة مؤقتاً بسبب تغير غير موثوق في " +
                               "ساعة الجهاز، مع الاحتفاظ الكامل بجميع العمليات المحفوظة في الطابور المحلي.");
        }

        // Explicit revocation (security grant revoked by admin)
        if (revocationUtc is not null && nowUtc >= revocationUtc.Value)
        {
            // This is checked before the general cutoff, so a passed revocation is reported even
            // when another limit has also expired.
            return new StationWriteDecision(
                CanExecuteNewWrites: false,
                PreservesPendingLocalQueue: true,
                LockReason: StationWriteLockReason.RevokedSecurityGrant,
                EffectiveCutoffUtc: effectiveCutoffUtc,
                EvaluatedAtUtc: nowUtc,
                UserMessageAr: "تم إيقاف صلاحية الكتابة على هذه المحطة بقرار إداري؛ تظل العمليات المسجلة " +
                               "سابقاً محفوظة لحين المراجعة والمزامنة.");
        }

        // Any enabled grant has reached its cutoff
        if (nowUtc >= effectiveCutoffUtc)
        {
            // The switch can never see RevokedSecurityGrant, because a cutoff set by revocation
            // that has passed returns above. The default arm therefore serves only
            // OfflineWindowExpired.
            var reasonText = dominantReason switch
            {
                StationWriteLockReason.SubscriptionExpired =>
                    "انتهت فترة اشتراك المركز؛ يمكنك استعراض السجلات المحفوظة ومزامنة الطابور الحالي بعد " +
                    "تجديد الاشتراك.",
                StationWriteLockReason.StationGrantExpired =>
                    "انتهت مهلة تصريح هذه المحطة؛ يرجى الاتصال بالخادم لتجديد تصريح المحطة دون فقد أي بيانات محلية.",
                StationWriteLockReason.WorkerGrantExpired =>
                    "انتهت مهلة جلسة الموظف للعمل دون اتصال؛ يرجى تسجيل الدخول عبر الإنترنت لتجديد الصلاحية.",
                _ =>
                    "انتهت مهلة العمل دون اتصال المسموح بها للمحطة؛ يرجى الاتصال بالإنترنت لتأكيد التوقيت " +
                    "واستئناف التسجيل مع بقاء الطابور المحلي محفوظاً."
            };

            return new StationWriteDecision(
                CanExecuteNewWrites: false,
                PreservesPendingLocalQueue: true,
                LockReason: dominantReason,
                EffectiveCutoffUtc: effectiveCutoffUtc,
                EvaluatedAtUtc: nowUtc,
                UserMessageAr: reasonText);
        }

        // All clear
        return new StationWriteDecision(
            CanExecuteNewWrites: true,
            PreservesPendingLocalQueue: true,
            LockReason: StationWriteLockReason.None,
            EffectiveCutoffUtc: effectiveCutoffUtc,
            EvaluatedAtUtc: nowUtc,
            UserMessageAr: null);
    }
}
