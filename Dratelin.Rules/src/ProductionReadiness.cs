using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratelin.Rules;

/// <summary>
/// Input for evaluating production readiness gate requiring all P0 gates passed, P1 guarded status,
/// paid Pilot Metrics, and Market Viability evaluation.
/// </summary>
/// <param name="BuildId">Release candidate build identifier (e.g. RC-2026-07-15-001-rel-abc123)</param>
/// <param name="ReleaseVersion">Release version string (e.g. v1.0.0-rc.1)</param>
/// <param name="P0Gates">List of evaluated P0 capability gates (all must be passed)</param>
/// <param name="AreP1ExtensionsGuardedOrVerified">Flag if all P1 extensions (AI diagnostics, FTS, Cloud) are guarded by feature flags or statically verified</param>
/// <param name="PilotMetrics">Evaluated paid pilot metrics results (must satisfy all 4 target checks)</param>
/// <param name="MarketViability">Evaluated market viability results (must be overall viable)</param>
public sealed record ProductionReadinessGateInput(
    string BuildId,
    string ReleaseVersion,
    IReadOnlyList<CapabilityGateCheck> P0Gates,
    bool AreP1ExtensionsGuardedOrVerified,
    PilotMetricsEvaluationResult PilotMetrics,
    MarketPilotViabilityResult MarketViability);

/// <summary>
/// Evaluation result for the production readiness gate gathering decision and statement.
/// </summary>
public sealed record ProductionReadinessGateEvaluationResult(
    string BuildId,
    string ReleaseVersion,
    int DecisionValue,
    string DecisionNameAr,
    int P0TotalCount,
    int P0PassedCount,
    int P1ConditionalCount,
    int BlockedCount,
    bool IsProductionReady,
    string StatementAr,
    IReadOnlyList<CapabilityGateCheck> EvaluatedGates,
    IReadOnlyList<string> ConditionsOrBlockersAr);

/// <summary>
/// Evaluates pilot metric targets, market viability, and final production readiness gate.
/// </summary>
public static class ProductionReadinessAndPilotRules
{
    /// <summary>MET-01 target: setup success rate for onboarded centers ≥ 90%.</summary>
    public const double TargetSetupSuccessRateMin = 90.0;

    /// <summary>MET-02 target: workstation sync health ≥ 99%.</summary>
    public const double TargetSyncHealthMin = 99.0;

    /// <summary>MET-02 target: sync delay p95 ≤ 30 seconds.</summary>
    public const double TargetSyncDelayP95MaxSeconds = 30.0;

    /// <summary>MET-02 target: sync conflicts ≤ 5 per 1000 operations.</summary>
    public const double TargetSyncConflictsPerThousandMax = 5.0;

    /// <summary>MET-03 target: intake data entry p95 ≤ 60 seconds.</summary>
    public const double TargetIntakeP95MaxSeconds = 60.0;

    /// <summary>MET-04 target: setup wizard completion p95 ≤ 5 minutes.</summary>
    public const double TargetSetupWizardP95MaxMinutes = 5.0;

    /// <summary>MET-04 target: cashier/local payment checkout p95 ≤ 30 seconds.</summary>
    public const double TargetCashierCheckoutP95MaxSeconds = 30.0;

    /// <summary>MET-04 target: fast customer complaint/order search p95 ≤ 2 seconds.</summary>
    public const double TargetFastSearchP95MaxSeconds = 2.0;

    /// <summary>Market viability target: minimum 8 real market interviews (target 8 to 12).</summary>
    public const int TargetMinInterviews = 8;

    /// <summary>Market viability target: minimum 3 witnessed real operational device intake & delivery flows.</summary>
    public const int TargetMinWitnessedFlows = 3;

    /// <summary>Market viability target: minimum 3 real pilot centers.</summary>
    public const int TargetMinPilotCenters = 3;

    /// <summary>Market viability target: minimum 2 centers ready to pay and continue their subscription.</summary>
    public const int TargetMinContinuationCenters = 2;

    /// <summary>
    /// Evaluates paid pilot metrics against the strict criteria (MET-01 to MET-04).
    /// </summary>
    public static PilotMetricsEvaluationResult EvaluatePilotMetrics(PilotMetricsEvaluationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var items = new List<MetricCheckItem>();

        // MET-01: Setup success rate >= 90%
        var met01Passed = input.SetupSuccessRatePercent >= TargetSetupSuccessRateMin;
        items.Add(new MetricCheckItem(
            "MET-01",
            "نسبة نجاح التهيئة التشغيلية للمراكز المفعلة وتوثيق أول طلب",
            $"≥ {TargetSetupSuccessRateMin:F1}%",
            $"{input.SetupSuccessRatePercent:F1}%",
            met01Passed,
            met01Passed
                ? "تم الوفاء بمستهدف تفعيل أول طلب خلال أول يوم عمل بنجاح."
                : "المراكز تواجه تعثراً في إتمام التهيئة التشغيلية وتسجيل أول طلب."));

        // MET-02: Sync Health >= 99%, delay p95 <= 30s, conflicts <= 5/1000
        var met02SyncHealthPassed = input.SyncHealthVerifiedPercent >= TargetSyncHealthMin;
        var met02DelayPassed = input.SyncDelayP95Seconds <= TargetSyncDelayP95MaxSeconds;
        var met02ConflictsPassed = input.SyncConflictsPerThousand <= TargetSyncConflictsPerThousandMax;
        // MET-02 passes only if health, delay and conflicts all pass. The result keeps only the
        // combined flag, so the failed part is visible only in the actual-value text.
        var met02Passed = met02SyncHealthPassed && met02DelayPassed && met02ConflictsPassed;
        items.Add(new MetricCheckItem(
            "MET-02",
            "صحة المزامنة واعتماد العمليات والتأخير والتعارضات",
            $"صحة ≥ {TargetSyncHealthMin:F1}%، تأخير ≤ {TargetSyncDelayP95MaxSeconds:F0}ث، تعارضات ≤ {TargetSyncConflictsPerThousandMax:F0}/1000",
            $"صحة {input.SyncHealthVerifiedPercent:F1}%، تأخير {input.SyncDelayP95Seconds:F1}ث، تعارضات {input.SyncConflictsPerThousand:F1}/1000",
            met02Passed,
            met02Passed
                ? "مزامنة محطات العمل مستقرة وموثقة مع خلوها من التعارضات الصامتة."
                : "هناك تأخير في تفريغ الطابور أو ارتفاع في معدل تعارضات المزامنة."));

        // MET-03: Intake p95 <= 60s
        var met03Passed = input.IntakeToRegistrationP95Seconds <= TargetIntakeP95MaxSeconds;
        items.Add(new MetricCheckItem(
            "MET-03",
            "سرعة استلام الجهاز حتى طباعة وحفظ الإيصال الرسمي",
            $"≤ {TargetIntakeP95MaxSeconds:F0} ثانية",
            $"{input.IntakeToRegistrationP95Seconds:F1} ثانية",
            met03Passed,
            met03Passed
                ? "زمن دورة الاستقبال الميداني يلبي متطلبات الذروة التشغيلية."
                : "زمن الاستلام يتجاوز الحد المسموح ويشير إلى صعوبة في تسجيل الجهاز."));

        // MET-04: Fast search completion p95 <= 2s, cashier checkout p95 <= 30s, setup wizard p95 <= 5m
        var met04WizardPassed = input.SetupWizardMinutesP95 <= TargetSetupWizardP95MaxMinutes;
        var met04CheckoutPassed = input.CashierCheckoutSecondsP95 <= TargetCashierCheckoutP95MaxSeconds;
        var met04SearchPassed = input.FastSearchSecondsP95 <= TargetFastSearchP95MaxSeconds;
        // MET-04 requires the wizard, checkout and search limits together. Note that the wizard
        // limit is in minutes while the other two are in seconds.
        var met04Passed = met04WizardPassed && met04CheckoutPassed && met04SearchPassed;
        items.Add(new MetricCheckItem(
            "MET-04",
            "كفاءة معالج التهيئة وسرعة الكاشير والبحث السريع",
            $"تهيئة ≤ {TargetSetupWizardP95MaxMinutes:F0}د، كاشير ≤ {TargetCashierCheckoutP95MaxSeconds:F0}ث، بحث ≤ {TargetFastSearchP95MaxSeconds:F0}ث",
            $"تهيئة {input.SetupWizardMinutesP95:F1}د، كاشير {input.CashierCheckoutSecondsP95:F1}ث، بحث {input.FastSearchSecondsP95:F1}ث",
            met04Passed,
            met04Passed
                ? "كفاءة التفاعل بالكيبورد والاختصارات تضمن إنجاز العمليات دون إبطاء."
                : "هناك بطء في عمليات الكاشير أو معالج التهيئة الأولية."));

        // All four MET checks must pass. The items list always holds exactly four entries, in
        // MET-01 to MET-04 order.
        var allPassed = met01Passed && met02Passed && met03Passed && met04Passed;

        return new PilotMetricsEvaluationResult(
            met01Passed,
            met02Passed,
            met03Passed,
            met04Passed,
            allPassed,
            items);
    }

    /// <summary>
    /// Evaluates market viability from actual pilot interview metrics, segments, witnessed flows, and comparative speed.
    /// </summary>
    public static MarketPilotViabilityResult EvaluateMarketPilotViability(MarketPilotViabilityInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var evidence = new List<string>();

        // 1. Interviews: 8 - 12 real market interviews
        var interviewsMet = input.TotalInterviewsCount >= TargetMinInterviews;
        // An interview count above 12 still passes. The 12 appears only in the message text and is
        // not enforced.
        if (interviewsMet)
        {
            evidence.Add($"تم إنجاز {input.TotalInterviewsCount} مقابلة ميدانية مع مراكز صيانة حقيقية (المستهدف المعتمد: {TargetMinInterviews} إلى 12).");
        }
        else
        {
            evidence.Add($"عدد المقابلات الميدانية ({input.TotalInterviewsCount}) أقل من الحد الأدنى المعتمد ({TargetMinInterviews}).");
        }

        // 2. Witnessed flows: at least 3
        var flowsMet = input.TotalWitnessedFlowsCount >= TargetMinWitnessedFlows;
        if (flowsMet)
        {
            evidence.Add($"تمت مشاهدة وتوثيق {input.TotalWitnessedFlowsCount} دورات استقبال وتسليم وتسعير فعلية في المراكز.");
        }
        else
        {
            evidence.Add($"عدد الدورات الفعلية المشاهدة ({input.TotalWitnessedFlowsCount}) دون الحد الأدنى المطلوب ({TargetMinWitnessedFlows}).");
        }

        // 3. Pilot Centers: at least 3, covering all 3 segments
        var pilotCenters = input.PilotCenters ?? Array.Empty<PilotCenterEvaluationItem>();
        var pilotCentersCountMet = pilotCenters.Count >= TargetMinPilotCenters;
        var hasSegment1 = pilotCenters.Any(c => c.SegmentValue == 1);
        var hasSegment2 = pilotCenters.Any(c => c.SegmentValue == 2);
        var hasSegment3 = pilotCenters.Any(c => c.SegmentValue == 3);
        var segmentsMet = hasSegment1 && hasSegment2 && hasSegment3;

        // Centers count as met only when there are at least 3 centers and segments 1, 2 and 3 each
        // appear at least once. Three centers that are all segment 1 fail. The evidence text below
        // reports segment coverage only, not the count.
        var centersMet = pilotCentersCountMet && segmentsMet;
        if (segmentsMet)
        {
            evidence.Add($"شملت عينة التجربة المدفوعة كافة شرائح النشاط: محل منفرد يديره صاحبه، مركز بفريق وفروع، ومركز متعدد الفروع.");
        }
        else
        {
            evidence.Add($"عينة التجربة تفتقر إلى تغطية كافة شرائح المراكز المستهدفة.");
        }

        // 4. Willingness to pay and continue
        var paidPilots = pilotCenters.Count(c => c.IsPaidPilotAccepted && c.PaidPilotFeeMinor > 0L);
        // A center counts toward continuation only if it accepted and its monthly fee is strictly
        // positive. Acceptance with a fee of 0 is ignored.
        var continuationReady = pilotCenters.Count(c => c.IsContinuedSubscriptionAccepted && c.ContinuedMonthlyFeeMinor > 0L);
        var continuationMet = continuationReady >= TargetMinContinuationCenters;

        if (continuationMet)
        {
            evidence.Add($"أبدى {continuationReady} مركزاً الاستعداد التام للدفع والاستمرار في الاشتراك بالسعر المعلن بعد التجربة.");
        }
        else
        {
            evidence.Add($"عدد المراكز المستعدة للاستمرار ({continuationReady}) دون الحد المعتمد للاستمرار ({TargetMinContinuationCenters}).");
        }

        // 5. Intake speed comparison improvement
        var totalImprovement = 0.0;
        var comparableCount = 0;
        foreach (var center in pilotCenters)
        {
            // Only centers with both baseline and pilot intake times above zero are compared. The
            // rest are left out of the average instead of being counted as zero.
            if (center.BaselineIntakeSeconds > 0.0 && center.PilotIntakeSeconds > 0.0)
            {
                totalImprovement += (center.BaselineIntakeSeconds - center.PilotIntakeSeconds);
                comparableCount++;
            }
        }

        // This is the mean of per-center savings in seconds. For example, baselines of 120 and 90
        // against pilots of 60 and 80 give (60 + 10) / 2 = 35.0. A negative or zero mean adds no
        // evidence line and does not affect viability.
        var avgImprovement = comparableCount > 0 ? totalImprovement / comparableCount : 0.0;
        if (avgImprovement > 0.0)
        {
            evidence.Add($"حقق النظام تحسناً في سرعة الاستلام بمعدل {avgImprovement:F1} ثانية مقارنة بالطرق الدفترية والتقليدية للمراكز.");
        }

        // Viability needs all four checks. Intake improvement is reported as evidence only and is
        // never a condition.
        var isViable = interviewsMet && flowsMet && centersMet && continuationMet;

        var statementAr = isViable
            ? "تم التحقق الميداني من جدوى المنتج والإقبال التجاري واستعداد المراكز للدفع والاستمرار وفق المعايير المعتمدة."
            : "لم تستوفِ نتائج التجربة الميدانية كافة مؤشرات الجدوى التجارية والتشغيلية المطلوبة لاعتماد الإنتاج.";

        return new MarketPilotViabilityResult(
            interviewsMet,
            flowsMet,
            pilotCentersCountMet,
            segmentsMet,
            continuationMet,
            isViable,
            paidPilots,
            continuationReady,
            avgImprovement,
            statementAr,
            evidence);
    }

    /// <summary>
    /// Calculates production readiness gate requiring all P0 gates passed, P1 extensions guarded,
    /// paid pilot metrics met, and market viability validated.
    /// </summary>
    public static ProductionReadinessGateEvaluationResult CalculateProductionReadinessGate(ProductionReadinessGateInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A null gate list is treated as empty, so totalCount is 0 and the gate can never be
        // ready.
        var gates = input.P0Gates ?? Array.Empty<CapabilityGateCheck>();
        var totalCount = gates.Count;
        var passedCount = gates.Count(g => g.IsPassed);
        var blockers = new List<string>();

        // There is one blocker line per failed P0 gate, in input order, followed by at most three
        // fixed blockers. BlockedCount and the NO-GO statement both use this total. For example, 2
        // failed gates plus failed pilot metrics gives 3.
        foreach (var gate in gates.Where(g => !g.IsPassed))
        {
            blockers.Add($"بند حاكم غير مجاز: {gate.CapabilityTitleAr} ({gate.GateCode}) — {gate.EvidenceDigestAr}");
        }

        // This dereferences PilotMetrics and MarketViability without a null check, so a null
        // result in either property throws NullReferenceException rather than
        // ArgumentNullException.
        if (!input.PilotMetrics.IsAllMetricsPassed)
        {
            blockers.Add("مؤشرات التجربة الميدانية لم تحقق كافة أهداف التهيئة والمزامنة وجودة التشغيل والكاشير.");
        }

        if (!input.MarketViability.IsOverallViable)
        {
            blockers.Add("نتائج الجدوى التجارية والمقابلات والتجربة الميدانية لم تستوفِ شروط الاستمرار المعتمدة.");
        }

        if (!input.AreP1ExtensionsGuardedOrVerified)
        {
            blockers.Add("التوسعات المشروطة غير مؤمنة خلف أعلام الميزات أو تفتقر إلى التحقق المعماري الصارم.");
        }

        // Ready only when nothing was blocked, every P0 gate passed and at least one P0 gate was
        // supplied. With an empty or null gate list there are no gate blockers, yet the result is
        // still NO-GO because totalCount is 0.
        var isReady = blockers.Count == 0 && passedCount == totalCount && totalCount > 0;

        // DecisionValue is 1 for GO and 0 for NO-GO. It always mirrors IsProductionReady.
        var decisionVal = isReady ? 1 : 0;
        var decisionName = isReady ? "جاهز للإطلاق والإنتاج (GO)" : "حجب الإنتاج لحين استيفاء الشروط (NO-GO)";

        var statementAr = isReady
            ? $"إقرار الجاهزية للإنتاج: اجتازت النسخة المرشحة {input.ReleaseVersion} (بناء {input.BuildId}) بنسبة 100% كافة بوابات النطاق الأساسي وتأكيد العزل والمال والاشتراكات والمزامنة والاستعادة والجدوى الميدانية."
            : $"قرار حجب الإنتاج للنسخة {input.ReleaseVersion} (بناء {input.BuildId}): هناك {blockers.Count} متطلبات أو شروط حاكمة تعيق اعتماد الإنتاج الفوري.";

        return new ProductionReadinessGateEvaluationResult(
            input.BuildId,
            input.ReleaseVersion,
            decisionVal,
            decisionName,
            totalCount,
            passedCount,
            input.AreP1ExtensionsGuardedOrVerified ? 4 : 0,
            blockers.Count,
            isReady,
            statementAr,
            gates,
            blockers);
    }
}
