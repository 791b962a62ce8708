/*
 * Immutable records carry a market-pilot viability check: a request with interview and
 * witnessed-flow totals plus per-center pilot results, and a response of pass/fail flags, counts,
 * an average intake improvement and summary text.
 */
using System.Collections.Generic;
using System;

namespace Dratelin.Contracts.Operations;

/// <summary>
/// Fees are long integers, so they hold whole minor-unit amounts rather than fractional values.
/// </summary>
public sealed record PilotCenterContract(
    Guid TenantId,
    string CenterNameAr,
    int SegmentValue,
    string SegmentNameAr,
    int IntakeFlowsObservedCount,
    double BaselineIntakeSeconds,
    double PilotIntakeSeconds,
    bool IsPaidPilotAccepted,
    long PaidPilotFeeMinor,
    bool IsContinuedSubscriptionAccepted,
    long ContinuedMonthlyFeeMinor,
    int FirstDayOrderCount);

public sealed record MarketPilotViabilityRequestContract(
    int TotalInterviewsCount,
    int TotalWitnessedFlowsCount,
    IReadOnlyList<PilotCenterContract> PilotCenters);

/// <summary>
/// This record only carries results; the flags and average are computed elsewhere.
/// </summary>
public sealed record MarketPilotViabilityResponseContract(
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
