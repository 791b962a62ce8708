/*
 * Stateless commission, attendance, advance and payroll rules that work on integer minor-unit
 * amounts, with percentages kept as decimals. Validators return an (IsValid, Error) pair with an
 * Arabic message instead of throwing. Calculators clamp or reject bad input and use checked
 * arithmetic where a sum could overflow. CalculateWorkShareAmounts calls ValidateWorkShares first
 * and throws on its error, so both apply one set of share rules. The other methods stand alone,
 * and none of them keeps state between calls.
 */
namespace Dratelin.Rules;

public static class ComplexCommissionAndHrRules
{
    /// <summary>
    /// Percentages use a 0–100 scale, not 0–1.
    /// </summary>
    public const decimal FullPercentage = 100.00m;
    /// <summary>
    /// Lets the share total miss 100 by decimal noise: a total of 99.9995 passes, but 99.99 fails.
    /// </summary>
    public const decimal PercentageEpsilon = 0.001m;

    /// <summary>
    /// يتحقق من صحة مصفوفة أنصبة العمل المشترك
    /// لضمان عدم إقرار مصفوفة أقل من فنيَّين فعليين أو اختلاف إجمالي النسب عن مقدار المائة بالمائة بالتمام.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateWorkShares(IReadOnlyList<WorkShareInput> shares)
    {
        // Null and single-share lists fail before the loop, and the count check also rejects an
        // empty list.
        if (shares is null || shares.Count < 2)
        {
            return (false, "يجب تحديد فنيين اثنين على الأقل لتوزيع عمولة المهمة المشتركة.");
        }

        // Tracks the ids seen so far; Add returns false on a repeat, which rejects the whole list
        // at the first duplicate.
        HashSet<Guid> technicianIds = [];
        decimal totalPercentage = 0m;

        foreach (WorkShareInput share in shares)
        {
            if (share.TechnicianId == Guid.Empty)
            {
                return (false, "معرف الفني في نسب التوزيع مطلوب ولا يمكن أن يكون فارغًا.");
            }

            if (!technicianIds.Add(share.TechnicianId))
            {
                return (false, "لا يمكن تكرار نفس الفني في توزيع أنصبة المهمة الواحدة.");
            }

            // Each share must lie in (0, 100], so a 0% share is rejected rather than ignored.
            if (share.SharePercentage <= 0m || share.SharePercentage > FullPercentage)
            {
                return (false, "يجب أن تكون نسبة كل فني أكبر من صفر ولا تتجاوز 100%.");
            }

            totalPercentage += share.SharePercentage;
        }

        // The total is checked only after every share has passed its own checks, so the first
        // failing share's message takes precedence over the total message.
        if (Math.Abs(totalPercentage - FullPercentage) > PercentageEpsilon)
        {
            return (false, $"مجموع نسب توزيع المهمة يجب أن يساوي 100% تمامًا (المجموع الحالي: {totalPercentage}%).");
        }

        return (true, null);
    }

    /// <summary>
    /// يحسب قيم توزيع نسب عمولة المهمة المشتركة بإتباع أسلوب تقسيم العشرية الثابتة والمتبقي بالتدوير الأعلى،
    /// لضمان صفرية الفرق الناجم عن التقريب بين مجموع الأنصبة وإجمالي قيمة المهمة.
    /// </summary>
    public static IReadOnlyList<WorkShareCalculationResult> CalculateWorkShareAmounts(
        long totalTaskAmountMinor,
        IReadOnlyList<WorkShareInput> shares)
    {
        (bool isValid, string? error) = ValidateWorkShares(shares);
        if (!isValid)
        {
            // Invalid shares throw instead of returning a partial result, and the exception
            // carries the validator's message.
            throw new ArgumentException(error ?? "Invalid work shares");
        }

        // A zero or negative total gives each technician 0, in input order, and keeps their
        // percentages.
        if (totalTaskAmountMinor <= 0)
        {
            return shares.Select(s => new WorkShareCalculationResult(s.TechnicianId, s.SharePercentage, 0L)).ToList();
        }

        int count = shares.Count;
        // amounts holds the floored shares by input position. remainders pairs each fractional
        // part with its original index, so sorting can still map back to the right share.
        long[] amounts = new long[count];
        (int index, decimal remainder)[] remainders = new (int, decimal)[count];
        long allocatedTotal = 0L;

        for (int i = 0; i < count; i++)
        {
            // Example: a total of 100 split 33.33, 33.33, 33.34 gives exact amounts of 33.33,
            // 33.33 and 33.34. The floors are 33, 33 and 33, so 99 is allocated, with remainders
            // 0.33, 0.33 and 0.34.
            decimal exactAmount = totalTaskAmountMinor * (shares[i].SharePercentage / 100m);
            long integerPart = Math.Max(0L, (long)Math.Floor(exactAmount));
            amounts[i] = integerPart;
            allocatedTotal = checked(allocatedTotal + integerPart);
            remainders[i] = (i, exactAmount - integerPart);
        }

        // The percentages may miss 100 by up to the epsilon, so this difference can be positive,
        // zero or negative, and it can exceed the share count.
        long rawRemainingDiff = totalTaskAmountMinor - allocatedTotal;

        // ترتيب حسب الفرق التنازلي (أكبر كسر عشري أو أصغره) لتعظيم الموثوقية
        if (rawRemainingDiff > 0)
        {
            // Sorts by largest remainder first, with ties going to the lower index. In the
            // example, index 2 (0.34) gets the one missing unit, giving 33, 33 and 34.
            Array.Sort(remainders, (a, b) =>
            {
                int cmp = b.remainder.CompareTo(a.remainder);
                if (cmp == 0) return a.index.CompareTo(b.index);
                return cmp;
            });

            int pivot = 0;
            // pivot wraps with modulo, so a difference larger than count keeps cycling through the
            // shares in the same order until every unit is placed.
            while (rawRemainingDiff > 0)
            {
                amounts[remainders[pivot].index] = checked(amounts[remainders[pivot].index] + 1);
                rawRemainingDiff--;
                pivot = (pivot + 1) % count;
            }
        }
        else if (rawRemainingDiff < 0)
        {
            // On over-allocation, the smallest remainders come first and ties go to the higher
            // index, so the shares rounded down least give up units first.
            Array.Sort(remainders, (a, b) =>
            {
                int cmp = a.remainder.CompareTo(b.remainder);
                if (cmp == 0) return b.index.CompareTo(a.index);
                return cmp;
            });

            long toRemove = -rawRemainingDiff;
            for (int i = 0; i < count && toRemove > 0; i++)
            {
                int idx = remainders[i].index;
                // A share can lose its whole amount but never go below zero, and any units still
                // left are taken from the next share.
                long subtract = Math.Min(amounts[idx], toRemove);
                if (subtract > 0)
                {
                    amounts[idx] -= subtract;
                    toRemove -= subtract;
                }
            }
        }

        List<WorkShareCalculationResult> results = new(count);
        // Results follow input order, not sort order, so callers can pair them with their input
        // shares.
        for (int i = 0; i < count; i++)
        {
            results.Add(new WorkShareCalculationResult(
                shares[i].TechnicianId,
                shares[i].SharePercentage,
                amounts[i]
            ));
        }

        return results;
    }

    /// <summary>
    /// Computes how much commission should have accrued so far in proportion to the amount
    /// collected, and the increment over what was already accrued. Example: order 1000, commission
    /// 150 and 400 collected give ratio 0.4 and cumulative 60; with prior 0 the increment is 60
    /// (Partial). Collecting the rest gives 150 and an increment of 90 (Full). Falling back to 200
    /// collected gives 30 and an increment of -30 (RefundAdjustment).
    /// </summary>
    public static ProportionalSettlementCalculationResult CalculateProportionalSettlement(
        long totalOrderAmountMinor,
        long eligibleCommissionMinor,
        long totalCollectedAmountMinor,
        long priorCumulativeAccruedMinor)
    {
        if (totalOrderAmountMinor <= 0L)
        {
            throw new ArgumentException("إجمالي قيمة الطلب يجب أن تكون أكبر من صفر لاحتساب التحصيل النسبي.");
        }

        if (eligibleCommissionMinor < 0L)
        {
            // Negative commission is treated as zero rather than rejected.
            eligibleCommissionMinor = 0L;
        }

        decimal collectionRatio;
        // The ratio is clamped to [0, 1], so overpayment never accrues more than the eligible
        // commission.
        if (totalCollectedAmountMinor <= 0L)
        {
            collectionRatio = 0m;
        }
        else if (totalCollectedAmountMinor >= totalOrderAmountMinor)
        {
            collectionRatio = 1m;
        }
        else
        {
            collectionRatio = (decimal)totalCollectedAmountMinor / totalOrderAmountMinor;
        }

        // حاصل ضرب نسبة التحصيل في العمولة المستحقة مرفوعًا بدقة على أقرب عدد صحيح
        long cumulativeShouldAccrue = (long)Math.Round(
            eligibleCommissionMinor * collectionRatio,
            MidpointRounding.AwayFromZero
        );

        // priorCumulativeAccruedMinor is taken as given, and a negative increment means accrued
        // commission must be reversed.
        long incremental = cumulativeShouldAccrue - priorCumulativeAccruedMinor;

        SettlementStage stage;
        // Order matters. No collection is always Initial, even with a negative increment. A
        // negative increment is checked before Full, so a shrinking accrual is reported as a
        // refund adjustment.
        if (totalCollectedAmountMinor <= 0L)
        {
            stage = SettlementStage.Initial;
        }
        else if (incremental < 0L)
        {
            // استرجاع جزئي بعد أن تم إثبات عمولة كاملة أو نسبية
            stage = SettlementStage.RefundAdjustment;
        }
        else if (collectionRatio >= 1.0m)
        {
            stage = SettlementStage.Full;
        }
        else
        {
            stage = SettlementStage.Partial;
        }

        // The reported ratio is rounded to four places with Math.Round's default to-even rule,
        // while the cumulative amount used the unrounded ratio.
        return new ProportionalSettlementCalculationResult(
            totalOrderAmountMinor,
            eligibleCommissionMinor,
            totalCollectedAmountMinor,
            Math.Round(collectionRatio, 4),
            cumulativeShouldAccrue,
            incremental,
            stage
        );
    }

    /// <summary>
    /// Commission is paid on gross margin only: revenue 1000, cost 600 and 12.5% give 400 × 0.125 =
    /// 50. A non-positive percent or margin yields 0, and the result rounds half away from zero.
    /// </summary>
    public static long CalculateMarginCommission(
        long revenueMinor,
        long costMinor,
        decimal commissionPercent)
    {
        if (commissionPercent <= 0m)
        {
            return 0L;
        }

        long grossMargin = revenueMinor - costMinor;
        if (grossMargin <= 0L)
        {
            return 0L;
        }

        return (long)Math.Round(
            grossMargin * (commissionPercent / 100m),
            MidpointRounding.AwayFromZero
        );
    }

    /// <summary>
    /// Rejects a default timestamp, and both minute counts must lie in 0–1440, the minutes in one
    /// day. The first failing check's message is returned.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateAttendanceEvent(
        AttendanceEventType eventType,
        DateTimeOffset timestampUtc,
        int workHoursMinutes,
        int delayMinutes)
    {
        if (timestampUtc == default)
        {
            return (false, "تاريخ ووقت تسجيل الحضور مطلوب.");
        }

        if (workHoursMinutes < 0 || workHoursMinutes > 1440)
        {
            return (false, "ساعات أو دقائق العمل يجب أن تكون بين 0 و 1440 دقيقة.");
        }

        if (delayMinutes < 0 || delayMinutes > 1440)
        {
            return (false, "دقائق التأخير يجب أن تكون بين 0 و 1440 دقيقة.");
        }

        return (true, null);
    }

    /// <summary>
    /// Rejected records cannot be corrected; any other status passes if a non-blank reason is
    /// given.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateAttendanceCorrection(
        AttendanceEventStatus currentStatus,
        string? correctionReasonAr)
    {
        if (currentStatus == AttendanceEventStatus.Rejected)
        {
            return (false, "لا يمكن تصحيح سجل حضور مرفوض.");
        }

        if (string.IsNullOrWhiteSpace(correctionReasonAr))
        {
            return (false, "سبب تصحيح سجل الحضور مطلوب للتدقيق.");
        }

        return (true, null);
    }

    /// <summary>
    /// Requires a positive amount and then a non-blank reason, checked in that order.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateAdvanceRequest(long requestedAmountMinor, string? reasonAr)
    {
        if (requestedAmountMinor <= 0L)
        {
            return (false, "مبلغ السلفة المطلوب يجب أن يكون أكبر من صفر.");
        }

        if (string.IsNullOrWhiteSpace(reasonAr))
        {
            return (false, "سبب طلب السلفة مطلوب.");
        }

        return (true, null);
    }

    /// <summary>
    /// Only Approved advances may be adjusted. The new amount may be zero but not negative, and a
    /// non-blank reason is required.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateAdvanceAdjustment(
        AdvanceStatus currentStatus,
        long newApprovedAmountMinor,
        string? adjustmentReasonAr)
    {
        if (currentStatus != AdvanceStatus.Approved)
        {
            return (false, "يمكن تعديل السلف المعتمدة فقط قبل التسوية الكاملة.");
        }

        if (newApprovedAmountMinor < 0L)
        {
            return (false, "مبلغ السلفة المعدل لا يمكن أن يكون سالبًا.");
        }

        if (string.IsNullOrWhiteSpace(adjustmentReasonAr))
        {
            return (false, "سبب تعديل السلفة مطلوب لتوثيق الأثر في كشف الفترة.");
        }

        return (true, null);
    }

    /// <summary>
    /// Net pay is max(0, basic + commissions + bonus − deduction), minus advances capped at that
    /// figure. Example: 5000 + 1200 + 300 − 500 = 6000, and advances of 1000 leave a net of 5000.
    /// With a deduction of 6800, the amount due clamps to 0, so no advances are deducted and net is
    /// 0.
    /// </summary>
    public static PayrollLineCalculationResult CalculatePayrollLine(
        long basicSalaryMinor,
        long commissionsAccruedMinor,
        long attendanceBonusMinor,
        long attendanceDeductionMinor,
        long advancesDeductedMinor)
    {
        // التحقق المسبق من القيود السالبة المدخلة للحماية من التلاعب المحاسبي وتشوه الحسابات
        if (basicSalaryMinor < 0L)
        {
            basicSalaryMinor = 0L;
        }

        if (commissionsAccruedMinor < 0L)
        {
            commissionsAccruedMinor = 0L;
        }

        if (attendanceBonusMinor < 0L)
        {
            attendanceBonusMinor = 0L;
        }

        if (attendanceDeductionMinor < 0L)
        {
            attendanceDeductionMinor = 0L;
        }

        if (advancesDeductedMinor < 0L)
        {
            advancesDeductedMinor = 0L;
        }

        // checked throws OverflowException instead of wrapping if the sum exceeds long.
        long gross = checked(basicSalaryMinor + commissionsAccruedMinor + attendanceBonusMinor);
        long preAdvanceDue = Math.Max(0L, checked(gross - attendanceDeductionMinor));

        // ضبط حد سلامة وعدم زيادة السلف المخصومة عن رصيد الراتب المتاح قبلاً
        long safeDeductedAdvances = Math.Min(advancesDeductedMinor, preAdvanceDue);
        long netPayable = checked(preAdvanceDue - safeDeductedAdvances);

        // The result echoes the clamped inputs and the capped advance rather than the raw
        // arguments, so the recorded deductions match what was actually taken.
        return new PayrollLineCalculationResult(
            basicSalaryMinor,
            commissionsAccruedMinor,
            attendanceBonusMinor,
            attendanceDeductionMinor,
            safeDeductedAdvances,
            netPayable
        );
    }
}
