/*
 * Holds stateless commission rules. It computes a commission from a fixed sum or from a
 * basis-point share of net labor or net sale, and it picks the one applicable rule among
 * candidates by effective window, branch, task and target specificity. It also checks a rule draft
 * field by field and decides whether an accrual may be paid out in cash. Amounts are long integers
 * in minor units, and descriptions show them divided by 100 with two decimals. The methods share
 * no state and need no call order. They report outcomes through result records or tuples, throwing
 * only for an unsupported calculation method or a null candidate list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dratelin.Rules;

public static class CommissionCalculationRules
{
    /// <summary>
    /// 10000 basis points equal 100%, so one basis point is 0.01%; the value serves both as the
    /// clamp ceiling and as the divisor.
    /// </summary>
    public const int MaxPercentageBasisPoints = 10000;

    /// <summary>
    /// Returns the commission, the base it was computed on and an Arabic description. Only the
    /// input matching the method is read, and negative inputs are floored to zero, so no commission
    /// comes out negative.
    /// </summary>
    public static CommissionCalculationResult CalculateCommission(
        CommissionCalculationMethod method,
        long fixedAmountMinor,
        int percentageBasisPoints,
        long netLaborFeeMinor,
        long netSaleMinor)
    {
        switch (method)
        {
            case CommissionCalculationMethod.FixedAmount:
                // A negative fixed amount becomes 0, and the reported base is the amount itself.
                var fixedAmt = Math.Max(0, fixedAmountMinor);
                // Used only for display: 12345 minor units print as "123.45".
                var fixedRial = (decimal)fixedAmt / 100m;
                return new CommissionCalculationResult(
                    fixedAmt,
                    fixedAmt,
                    $"مبلغ ثابت قدره {fixedRial.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"
                );

            case CommissionCalculationMethod.PercentageOfNetLabor:
                var laborBase = Math.Max(0, netLaborFeeMinor);
                // Out-of-range rates are pulled into 0..100%: 12000 becomes 10000 and -5 becomes
                // 0.
                var bpsLabor = Math.Clamp(percentageBasisPoints, 0, MaxPercentageBasisPoints);
                // Decimal arithmetic keeps the fraction before rounding. For example, base 12345
                // at 250 bps gives 12345*250/10000 = 308.625, which rounds away from zero to 309.
                var laborComm = Math.Max(0, (long)Math.Round((decimal)laborBase * bpsLabor / MaxPercentageBasisPoints, MidpointRounding.AwayFromZero));
                // 250 bps becomes 2.5, which the "0.##" format prints as "2.5%".
                var pctLabor = (decimal)bpsLabor / 100m;
                var baseLaborRial = (decimal)laborBase / 100m;
                return new CommissionCalculationResult(
                    laborComm,
                    laborBase,
                    $"{pctLabor.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% من صافي أجرة العمل ({baseLaborRial.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})"
                );

            case CommissionCalculationMethod.PercentageOfNetSale:
                var saleBase = Math.Max(0, netSaleMinor);
                var bpsSale = Math.Clamp(percentageBasisPoints, 0, MaxPercentageBasisPoints);
                // Same clamp and rounding as the labor branch, applied to the net sale base.
                var saleComm = Math.Max(0, (long)Math.Round((decimal)saleBase * bpsSale / MaxPercentageBasisPoints, MidpointRounding.AwayFromZero));
                var pctSale = (decimal)bpsSale / 100m;
                var baseSaleRial = (decimal)saleBase / 100m;
                return new CommissionCalculationResult(
                    saleComm,
                    saleBase,
                    $"{pctSale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% من صافي البيع ({baseSaleRial.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})"
                );

            default:
                // Any other enum value, including an undefined cast integer, is rejected here.
                throw new ArgumentOutOfRangeException(nameof(method), method, "Unsupported calculation method.");
        }
    }

    /// <summary>
    /// محرك أولوية القواعد: يختار القاعدة الأعلى أولوية بناءً على النوع واسم الفني والمجموعة والفرع والمهمة.
    /// في حال تساوي أولوية أكثر من قاعدة مطابقة يرجع نتيجة تعارض دون اختيار قاعدة.
    /// </summary>
    public static CommissionResolutionResult ResolveBestMatchingRule(
        IEnumerable<CommissionRuleCandidate> candidateRules,
        Guid employeeId,
        string departmentGroupCode,
        Guid branchId,
        string? taskCode,
        DateTimeOffset eventTimeUtc)
    {
        // The effective window used below is half-open: a rule starting exactly at eventTimeUtc
        // applies, and one ending exactly then does not.
        ArgumentNullException.ThrowIfNull(candidateRules);

        // 1. Filter active, approved, and effective rules
        var activeApprovedRules = candidateRules
            .Where(r => r.Status == CommissionRuleStatus.Approved &&
                        r.EffectiveFromUtc <= eventTimeUtc &&
                        (r.EffectiveToUtc == null || r.EffectiveToUtc.Value > eventTimeUtc))
            .ToList();

        // When no approved rule is in force, the result is not found with no conflict and score 0.
        if (activeApprovedRules.Count == 0)
        {
            return new CommissionResolutionResult(false, null, false, null, 0);
        }

        // 2. Score candidates and filter matches
        var matchingRules = new List<(CommissionRuleCandidate Rule, int PriorityScore)>();

        // A rule whose branch is null or whose task code is blank acts as a wildcard for that
        // dimension.
        foreach (var rule in activeApprovedRules)
        {
            // Check Branch Pattern Match
            if (rule.BranchId != null && rule.BranchId != branchId)
            {
                continue;
            }

            // Check Task Pattern Match
            if (rule.ApplicableTaskCode != null && !string.IsNullOrWhiteSpace(rule.ApplicableTaskCode))
            {
                // Both sides are trimmed and compared ignoring case. A null taskCode from the
                // caller never equals a non-blank rule task, so task-specific rules drop out.
                if (!string.Equals(rule.ApplicableTaskCode.Trim(), taskCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            // Check Target Pattern Match & determine base pattern score
            var patternBase = 0;
            
            // Target specificity is 1 for employee, 2 for group and 3 for tenant default. It stays
            // 0 when the target does not fit.
            if (rule.TargetKind == CommissionTargetKind.Employee)
            {
                if (rule.TargetEmployeeId == employeeId)
                {
                    patternBase = 1;
                }
            }
            else if (rule.TargetKind == CommissionTargetKind.DepartmentGroup)
            {
                // A null or blank departmentGroupCode from the caller cannot match a group rule.
                if (!string.IsNullOrWhiteSpace(rule.TargetDepartmentOrGroupCode) &&
                    string.Equals(rule.TargetDepartmentOrGroupCode.Trim(), departmentGroupCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    patternBase = 2;
                }
            }
            else if (rule.TargetKind == CommissionTargetKind.TenantDefault)
            {
                // A tenant default rule matches every employee.
                patternBase = 3;
            }

            // Catches both a failed target check and any other TargetKind value.
            if (patternBase == 0)
            {
                continue;
            }

            // Compute final priority score: (TargetPatternWeight * 100) + Task weight (10) + Branch weight (5)
            int priorityScore = ((4 - patternBase) * 100) +
                                (!string.IsNullOrWhiteSpace(rule.ApplicableTaskCode) ? 10 : 0) +
                                (rule.BranchId != null ? 5 : 0);
            
            // An employee rule with a task and a branch scores (4-1)*100+10+5 = 315, and a bare
            // tenant default scores 100. The qualifiers add at most 15, so a more specific target
            // always outranks a less specific one.
            matchingRules.Add((rule, priorityScore));
        }

        if (matchingRules.Count == 0)
        {
            return new CommissionResolutionResult(false, null, false, null, 0);
        }

        // 3. Find max priority score
        var maxScore = matchingRules.Max(m => m.PriorityScore);
        // Several rules can share the top score when they have the same target kind and the same
        // task and branch qualifiers.
        var topMatchingRules = matchingRules.Where(m => m.PriorityScore == maxScore).ToList();

        // A tie selects nothing. It sets the conflict flag and names the first two tied rule codes
        // in input order.
        if (topMatchingRules.Count > 1)
        {
            // Conflict detected in the same priority tier
            return new CommissionResolutionResult(
                false,
                null,
                true,
                $"يوجد تعارض بين قاعدتي عمولة متطابقتين في الأولوية ({topMatchingRules[0].Rule.RuleCode} و {topMatchingRules[1].Rule.RuleCode})، يرجى تحديد قاعدة واحدة.",
                maxScore
            );
        }

        // Exactly one rule holds the top score, so it is returned with its score.
        return new CommissionResolutionResult(true, topMatchingRules[0].Rule, false, null, maxScore);
    }

    /// <summary>
    /// تدقيق صحة بيانات مسودة قاعدة العمولة قبل الحفظ والاعتماد.
    /// </summary>
    public static CommissionRuleValidationResult ValidateRuleDraft(
        string ruleCode,
        string displayNameAr,
        CommissionTargetKind targetKind,
        Guid? targetEmployeeId,
        string? targetDepartmentOrGroupCode,
        CommissionCalculationMethod method,
        long fixedAmountMinor,
        int percentageBasisPoints,
        DateTimeOffset effectiveFromUtc,
        DateTimeOffset? effectiveToUtc)
    {
        // Checks run in a fixed order, and the first failure returns. Later fields are not
        // examined once one fails.
        if (string.IsNullOrWhiteSpace(ruleCode))
        {
            return new CommissionRuleValidationResult(false, "RULE_CODE_REQUIRED", "كود قاعدة العمولة مطلوب.");
        }

        if (string.IsNullOrWhiteSpace(displayNameAr))
        {
            return new CommissionRuleValidationResult(false, "RULE_NAME_REQUIRED", "اسم قاعدة العمولة مطلوب.");
        }

        // TenantDefault has no target requirement, and a target supplied for a non-matching kind
        // is not rejected.
        if (targetKind == CommissionTargetKind.Employee)
        {
            // Guid.Empty counts as missing.
            if (targetEmployeeId == null || targetEmployeeId.Value == Guid.Empty)
            {
                return new CommissionRuleValidationResult(false, "TARGET_EMPLOYEE_REQUIRED", "يجب تحديد الفني عند اختيار قاعدة مخصصة لفني.");
            }
        }
        else if (targetKind == CommissionTargetKind.DepartmentGroup)
        {
            if (string.IsNullOrWhiteSpace(targetDepartmentOrGroupCode))
            {
                return new CommissionRuleValidationResult(false, "TARGET_GROUP_REQUIRED", "يجب تحديد كود المجموعة عند اختيار قاعدة مخصصة لمجموعة.");
            }
        }

        // This is stricter than CalculateCommission, which would accept zero or negative input by
        // flooring it.
        if (method == CommissionCalculationMethod.FixedAmount)
        {
            if (fixedAmountMinor <= 0)
            {
                return new CommissionRuleValidationResult(false, "INVALID_FIXED_AMOUNT", "المبلغ الثابت للعمولة يجب أن يكون أكبر من الصفر.");
            }
        }
        else
        {
            // Percentage methods
            if (percentageBasisPoints <= 0 || percentageBasisPoints > MaxPercentageBasisPoints)
            {
                return new CommissionRuleValidationResult(false, "INVALID_PERCENTAGE", "نسبة العمولة يجب أن تكون بين 0.01% و 100.00%.");
            }
        }

        // The end must be strictly after the start, which matches the half-open window used in
        // resolution. A null end means the rule stays open-ended.
        if (effectiveToUtc != null && effectiveToUtc.Value <= effectiveFromUtc)
        {
            return new CommissionRuleValidationResult(false, "INVALID_EFFECTIVE_WINDOW", "تاريخ نهاية نفاذ القاعدة يجب أن يكون لاحقاً لتاريخ البداية.");
        }

        return new CommissionRuleValidationResult(true, null, null);
    }

    /// <summary>
    /// فحص شروط صرف مستحقات العمولة نقداً بشكل مستقل عن كشف المرتبات، مع حماية الازدواجية.
    /// </summary>
    public static (bool IsEligible, string? FailureCode, string? FailureMessageAr) ValidatePayoutEligibility(
        CommissionAccrualStatus currentStatus,
        string? payrollReservationRef,
        long amountMinor)
    {
        // Paid and AdjustedOrVoided get their own codes before the generic not-approved check, so
        // the caller sees the more specific reason.
        if (currentStatus == CommissionAccrualStatus.Paid)
        {
            return (false, "COMMISSION_ALREADY_PAID", "تم صرف هذا الاستحقاق مسبقاً ولا يمكن تكرار صرفه.");
        }

        if (currentStatus == CommissionAccrualStatus.AdjustedOrVoided)
        {
            return (false, "COMMISSION_VOIDED_OR_ADJUSTED", "الاستحقاق ملغى أو تم عكسه ولا يمكن صرفه.");
        }

        if (currentStatus != CommissionAccrualStatus.ApprovedForPayout)
        {
            return (false, "COMMISSION_NOT_APPROVED_FOR_PAYOUT", "الاستحقاق لم يعتمد للصرف بعد.");
        }

        // Any non-blank payroll reservation blocks a cash payout, so the same accrual cannot be
        // paid through both payroll and cash.
        if (!string.IsNullOrWhiteSpace(payrollReservationRef))
        {
            return (false, "COMMISSION_RESERVED_FOR_PAYROLL", "هذا الاستحقاق محجوز حالياً لكشف المرتبات ولا يمكن صرفه نقداً مباشرة.");
        }

        // Zero and negative amounts are refused even after every status check passes.
        if (amountMinor <= 0)
        {
            return (false, "INVALID_PAYOUT_AMOUNT", "مبلغ الاستحقاق غير صالح للصرف.");
        }

        return (true, null, null);
    }
}
