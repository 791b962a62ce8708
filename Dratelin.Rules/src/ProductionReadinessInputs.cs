namespace Dratelin.Rules;

/// <summary>One P0 capability gate of the production readiness check.</summary>
public sealed record CapabilityGateCheck(
    string GateCode,
    string CapabilityTitleAr,
    bool IsPassed,
    string EvidenceDigestAr);

/// <summary>One pilot center's figures, as the market viability check reads them.</summary>
public sealed record PilotCenterEvaluationItem(
    int SegmentValue,
    double BaselineIntakeSeconds,
    double PilotIntakeSeconds,
    bool IsPaidPilotAccepted,
    long PaidPilotFeeMinor,
    bool IsContinuedSubscriptionAccepted,
    long ContinuedMonthlyFeeMinor);

public sealed record MarketPilotViabilityInput(
    int TotalInterviewsCount,
    int TotalWitnessedFlowsCount,
    IReadOnlyList<PilotCenterEvaluationItem>? PilotCenters);

/// <summary>The flags with the counts and average that explain them.</summary>
public sealed record MarketPilotViabilityResult(
    bool IsInterviewsCountSufficient,
    bool IsWitnessedFlowsSufficient,
    bool IsPilotCentersCountSufficient,
    bool IsDiverseSegmentsCovered,
    bool IsContinuationThresholdMet,
    bool IsOverallViable,
    int QualifyingPaidCentersCount,
    int ContinuingCentersCount,
    double AverageIntakeImprovementSeconds,
    string SummaryAr,
    IReadOnlyList<string> FindingsAr);
