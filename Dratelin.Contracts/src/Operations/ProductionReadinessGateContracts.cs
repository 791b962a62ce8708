using System.Collections.Generic;

namespace Dratelin.Contracts.Operations;

/// <summary>
/// نتيجة فحص بوابة منفردة للتحقق من قدرة ضمن نطاق محدد مع ملخص الدليل.
/// </summary>
public sealed record CapabilityGateCheckContract(
    string GateCode,
    string CapabilityTitleAr,
    string TargetScopeAr,
    bool IsPassed,
    string EvidenceDigestAr
);

/// <summary>
/// طلب فحص الجاهزية الإنتاجية لإصدار محدد.
/// </summary>
public sealed record ProductionReadinessGateRequestContract(
    string BuildId,
    string ReleaseVersion,
    IReadOnlyList<CapabilityGateCheckContract> P0Gates,
    bool AreP1ExtensionsGuardedOrVerified,
    PilotMetricsResponseContract PilotMetrics,
    MarketPilotViabilityResponseContract MarketViability
);

/// <summary>
/// الاستجابة الكاملة لقرار بوابة الجاهزية الإنتاجية.
/// </summary>
public sealed record ProductionReadinessGateResponseContract(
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
    IReadOnlyList<CapabilityGateCheckContract> EvaluatedGates,
    IReadOnlyList<string> ConditionsOrBlockersAr
);
