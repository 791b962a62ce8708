namespace Dratelin.Rules
{
    /// <summary>
    /// As a record, equality compares all four members by value, Notes ordinally.
    /// </summary>
    public sealed record WarrantyEligibilityEvaluationResult(WarrantyClaimEligibility Eligibility, bool RequiresManagerOverride, WarrantyCostLiabilityAllocation CostLiabilityAllocation, string Notes);
}
