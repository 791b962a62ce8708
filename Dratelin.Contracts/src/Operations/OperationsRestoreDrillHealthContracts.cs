namespace Dratelin.Contracts.Operations;

/// <summary>
/// عقد سلسلة عرض تمارين الاستعادة الفعلية.
/// </summary>
public sealed record RestoreDrillItemContract(
    Guid Id,
    Guid BackupManifestId,
    string DrillNameAr,
    string ExecutedByAdminName,
    DateTimeOffset ExecutedAtUtc,
    long DurationMilliseconds,
    double RpoActualMinutes,
    double RtoActualMinutes,
    bool IsRpoCompliant,
    bool IsRtoCompliant,
    int ReconciledTenantsCount,
    string ReconciliationSummaryJson,
    bool PostSnapshotRevocationsPreserved,
    string Status,
    string NotesAr);

/// <summary>
/// عقد سلسلة عرض سجل حي لمجسات الصحة المؤسسية.
/// </summary>
public sealed record HealthProbeItem(
    string ComponentName,
    string Status,
    string DescriptionAr,
    long LatencyMs);

/// <summary>
/// Report for one health evaluation: OverallStatus summarizes the individual Probes, all evaluated
/// at EvaluatedAtUtc. Each probe carries its component's own status and latency in milliseconds; no
/// aggregation rule is enforced here.
/// </summary>
public sealed record HealthProbeReportContract(
    string OverallStatus,
    IReadOnlyList<HealthProbeItem> Probes,
    DateTimeOffset EvaluatedAtUtc);
