namespace Dratelin.Contracts.Operations;

/// <summary>
/// Single metric check item description.
/// </summary>
public sealed record MetricCheckItemContract(
    string MetricCode,
    string TitleAr,
    string TargetThresholdAr,
    string ActualValueAr,
    bool IsPassed,
    string? NotesAr);

/// <summary>
/// Response containing all KPI evaluation details.
/// </summary>
public sealed record PilotMetricsResponseContract(
    bool IsMet01Passed,
    bool IsMet02Passed,
    bool IsMet03Passed,
    bool IsMet04Passed,
    bool IsAllMetricsPassed,
    IReadOnlyList<MetricCheckItemContract> Checks);
