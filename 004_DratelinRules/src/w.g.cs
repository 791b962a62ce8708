namespace Dratelin.Rules
{
    public sealed record WarrantyEligibilityEvaluationResult(WarrantyClaimEligibility Eligibility, bool RequiresManagerApproval, WarrantyCostLiabilityAllocation DefaultLiability, string ReasonAr);
}
