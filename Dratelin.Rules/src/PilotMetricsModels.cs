using System.Collections.Generic;

namespace Dratelin.Rules;

// نموذج المدخلات يتضمن مؤشرات القياس التجريبية
public sealed record PilotMetricsEvaluationInput(
    double SetupSuccessRatePercent,
    double SyncHealthVerifiedPercent,
    double SyncDelayP95Seconds,
    double SyncConflictsPerThousand,
    double IntakeToRegistrationP95Seconds,
    double IntakeToReadyDaysAverage,
    double OverdueOrdersRatioPercent,
    double DebtOrdersRatioPercent,
    double SetupWizardMinutesP95,
    double CashierCheckoutSecondsP95,
    double FastSearchSecondsP95
);

// مخرجات البند المنفرد ضمن نموذج القياس
public sealed record MetricCheckItem(
    string MetricCode,
    string TitleAr,
    string TargetThresholdAr,
    string ActualValueAr,
    bool IsPassed,
    string NotesAr
);

// مخرجات النتيجة الكاملة لنموذج القياس
public sealed record PilotMetricsEvaluationResult(
    bool IsMet01Passed,
    bool IsMet02Passed,
    bool IsMet03Passed,
    bool IsMet04Passed,
    bool IsAllMetricsPassed,
    IReadOnlyList<MetricCheckItem> Checks
);
