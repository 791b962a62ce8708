/*
 * Stateless rule checks for warranty claims, device and stock transfers between branches, goods
 * receipts against purchase orders, workstation consumable quotas, and expansion feature access.
 * Each method reads only its arguments and returns a verdict, or a list of verdicts for transfer
 * receipts. Validation methods stop at the first rule that fails and return an Arabic reason; a
 * success returns an empty reason. The transfer receipt evaluator throws on malformed input
 * instead of returning a failure, and the goods receipt method throws when its sum overflows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Dratelin.Rules
{
    /// <summary>
    /// Deterministic domain rules for Advanced Expandable MVPs.
    /// Pure static logic mappings with stateless evaluations, keeping the application
    /// layer (Dratelin.Api / Dratelin.Application) free from heavy domain math and state coupling.
    /// </summary>
    public static class AdvancedExpansionRules
    {
        /// <summary>
        /// Evaluates warranty eligibility based on original repair lookup data and current claim context.
        /// Enforces metadata guards preventing conflicting eligibility statuses.
        /// </summary>
        public static WarrantyEligibilityEvaluationResult EvaluateWarrantyClaim(
            DateTimeOffset startsAtUtc,
            DateTimeOffset endsAtUtc,
            DateTimeOffset claimAtUtc,
            bool isOriginRepaired,
            bool isSameDefectAsOriginal,
            bool hasCustomerMisuseOrDamage)
        {
            // Checks run in a fixed order and the first match wins, so an unrepaired origin is
            // reported even when misuse or an expired window also applies.
            if (!isOriginRepaired)
            {
                return new WarrantyEligibilityEvaluationResult(
                    WarrantyClaimEligibility.OriginUnrepairedNoWarranty,
                    RequiresManagerOverride: true,
                    CostLiabilityAllocation: WarrantyCostLiabilityAllocation.CustomerPaid,
                    Notes: "الطلب الأصلي أُعيد دون إصلاح؛ لا يسري عليه ضمان أعمال الصيانة."
                );
            }

            // Misuse is checked before the date window, so damaged items outside the window still
            // report ExcludedByDamageOrMisuse.
            if (hasCustomerMisuseOrDamage)
            {
                return new WarrantyEligibilityEvaluationResult(
                    WarrantyClaimEligibility.ExcludedByDamageOrMisuse,
                    RequiresManagerOverride: true,
                    CostLiabilityAllocation: WarrantyCostLiabilityAllocation.CustomerPaid,
                    Notes: "العطل ناتج عن سوء استخدام أو كسر خارجي؛ مستثنى من الضمان المجاني ويتطلب اعتماد استثناء مسبب."
                );
            }

            // A claim dated before the start also yields ExpiredWindow, with a different note.
            // Both bounds are inclusive: a claim exactly at startsAtUtc or endsAtUtc passes.
            if (claimAtUtc < startsAtUtc)
            {
                return new WarrantyEligibilityEvaluationResult(
                    WarrantyClaimEligibility.ExpiredWindow,
                    RequiresManagerOverride: true,
                    CostLiabilityAllocation: WarrantyCostLiabilityAllocation.CustomerPaid,
                    Notes: "تاريخ المطالبة يسبق تاريخ بدء الضمان المعتمد."
                );
            }

            // The note formats endsAtUtc as a date in its own offset, not converted to another
            // zone.
            if (claimAtUtc > endsAtUtc)
            {
                return new WarrantyEligibilityEvaluationResult(
                    WarrantyClaimEligibility.ExpiredWindow,
                    RequiresManagerOverride: true,
                    CostLiabilityAllocation: WarrantyCostLiabilityAllocation.CustomerPaid,
                    Notes: $"انتهت فترة الضمان المعتمدة في {endsAtUtc:yyyy-MM-dd}؛ يتطلب قبول المطالبة استثناءً معتمداً من المشرف."
                );
            }

            // This is the only rejection path that allocates cost to the center rather than the
            // customer, and it still requires an override.
            if (!isSameDefectAsOriginal)
            {
                // Defect differs from original repair scope. Flags for technician inspection.
                return new WarrantyEligibilityEvaluationResult(
                    WarrantyClaimEligibility.DifferentDefectRequiresReview,
                    RequiresManagerOverride: true,
                    CostLiabilityAllocation: WarrantyCostLiabilityAllocation.CenterExpenseAbsorbed,
                    Notes: "العطل المسجل يختلف عن نطاق العطل في الإصلاح الأصلي؛ يلزم مراجعة الفني واعتماد الإدارة."
                );
            }

            // This is the only result without a manager override, reached only when all earlier
            // checks pass.
            return new WarrantyEligibilityEvaluationResult(
                WarrantyClaimEligibility.EligibleWithinWindow,
                RequiresManagerOverride: false,
                CostLiabilityAllocation: WarrantyCostLiabilityAllocation.FreeUnderWarranty,
                Notes: "المطالبة مطابقة لشروط ونطاق الضمان داخل الفترة المعتمدة مجاناً."
            );
        }

        /// <summary>
        /// Validates available physical/stock constraints prior to dispatching an equipment transfer leg.
        /// </summary>
        public static (bool isValid, string reason) ValidateDeviceTransferDispatch(
            Guid sourceBranchId,
            Guid destinationBranchId,
            bool isSourceBranchActive,
            bool isDestinationBranchActive)
        {
            // The empty-id check comes before the equality check, so two empty ids report missing
            // ids rather than same-branch.
            if (sourceBranchId == Guid.Empty || destinationBranchId == Guid.Empty)
            {
                return (false, "معرف الفرع المصدر والفرع الوجهة مطلوبان.");
            }

            if (sourceBranchId == destinationBranchId)
            {
                return (false, "لا يمكن نقل عهدة الجهاز إلى نفس الفرع المصدر.");
            }

            // Activity of both branches is checked only after the ids are known to be distinct and
            // present.
            if (!isSourceBranchActive || !isDestinationBranchActive)
            {
                return (false, "يلزم أن يكون كل من الفرع المصدر وفرع الوجهة نشطين لإجراء نقل العهدة.");
            }

            return (true, string.Empty);
        }

        /// <summary>
        /// Validates stock transfer dispatch parameters and structural consistency of line quantities.
        /// </summary>
        public static (bool isValid, string reason) ValidateStockTransferDispatch(
            Guid sourceBranchId,
            Guid destinationBranchId,
            IReadOnlyList<(Guid variantId, int quantity, IReadOnlyList<string>? serials)> lines)
        {
            // The branch checks mirror ValidateDeviceTransferDispatch, then the line list is
            // validated.
            if (sourceBranchId == Guid.Empty || destinationBranchId == Guid.Empty)
            {
                return (false, "معرف الفرع المصدر والفرع الوجهة مطلوبان لتحويل المخزون.");
            }

            if (sourceBranchId == destinationBranchId)
            {
                return (false, "لا يمكن تحويل المخزون إلى نفس الفرع المصدر.");
            }

            // A null list and an empty list give the same failure.
            if (lines == null || lines.Count == 0)
            {
                return (false, "يلزم تحديد بند مخزني واحد على الأقل للتحويل.");
            }

            // Tracks variant ids so each variant appears on at most one line of the transfer.
            var seen = new HashSet<Guid>();
            foreach (var line in lines)
            {
                // The duplicate check runs before the quantity check on each line, and the loop
                // returns on the first failing line.
                if (!seen.Add(line.variantId))
                {
                    return (false, "لا يمكن تكرار نفس الصنف في أكثر من سطر داخل إذن التحويل المخزني.");
                }

                if (line.quantity <= 0)
                {
                    return (false, "يجب أن تكون كمية كل بند في التحويل أكبر من الصفر.");
                }

                // Serials are optional: a null or empty list skips the match. When given, the
                // count must equal the quantity, so quantity 3 with 2 serials fails.
                if (line.serials != null && line.serials.Count > 0 && line.serials.Count != line.quantity)
                {
                    return (false, "عدد الأرقام التسلسلية المحددة لا يطابق الكمية المطلوبة للتحويل.");
                }
            }

            return (true, string.Empty);
        }

        /// <summary>
        /// Evaluates transfer receipt quantities line by line and computes variance.
        /// Unmatched/shortage variants are calculated dynamically to conserve branch accounting.
        /// </summary>
        public static IReadOnlyList<TransferLineEvaluationResult> EvaluateStockTransferReceipt(
            IReadOnlyList<(Guid variantId, int dispatchedQuantity)> dispatchedLines,
            IReadOnlyList<(Guid variantId, int receivedQuantity)> receivedLines)
        {
            // Unlike the validators, this method throws on bad input rather than returning a
            // reason.
            ArgumentNullException.ThrowIfNull(dispatchedLines, nameof(dispatchedLines));
            ArgumentNullException.ThrowIfNull(receivedLines, nameof(receivedLines));

            // Indexes received quantities by variant; a repeated variant throws ArgumentException
            // instead of being summed.
            var receivedMap = new Dictionary<Guid, int>(receivedLines.Count);
            foreach (var item in receivedLines)
            {
                if (!receivedMap.TryAdd(item.variantId, item.receivedQuantity))
                {
                    throw new ArgumentException("Duplicate variant in transfer receipt lines.", nameof(receivedLines));
                }
            }

            // One result per dispatched line, in dispatch order. Received lines whose variant was
            // never dispatched produce no result.
            var results = new List<TransferLineEvaluationResult>(dispatchedLines.Count);

            foreach (var sentItem in dispatchedLines)
            {
                // A dispatched variant missing from the receipt leaves received at its default of
                // 0, so the whole quantity becomes variance.
                receivedMap.TryGetValue(sentItem.variantId, out var received);
                // Over-receipt throws instead of producing a negative variance; for example,
                // dispatched 5 and received 6 throws.
                if (received < 0 || received > sentItem.dispatchedQuantity)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(receivedLines),
                        "Received quantity must be between 0 and dispatched quantity.");
                }

                // Variance is the shortage. Dispatched 10 and received 7 gives 3, which sets the
                // alert flag; a full receipt gives 0 and no alert.
                var variance = checked(sentItem.dispatchedQuantity - received);
                
                results.Add(new TransferLineEvaluationResult(
                    VariantId: sentItem.variantId,
                    DispatchedQuantity: sentItem.dispatchedQuantity,
                    ReceivedQuantity: received,
                    VarianceQuantity: variance,
                    AssertLowInventoryAlert: variance != 0
                ));
            }

            return results;
        }

        /// <summary>
        /// Performs validation and arithmetic analysis of a partial goods receipt against an ordered PO.
        /// Ensures cumulative quantities never exceed the original ordered bounds.
        /// </summary>
        public static (bool isValid, int newCumulativeQuantity, bool isFullyResolved, string reason) EvaluatePartialGoodsReceipt(
            int orderedQuantity,
            int alreadyReceivedQuantity,
            int newReceivingQuantity)
        {
            // On every failure the returned cumulative value is the unchanged
            // alreadyReceivedQuantity, so callers can keep it as is.
            if (orderedQuantity <= 0)
            {
                return (false, alreadyReceivedQuantity, false, "الكمية المطلوبة في أمر الشراء غير صحيحة.");
            }

            if (newReceivingQuantity <= 0)
            {
                return (false, alreadyReceivedQuantity, false, "الكمية المستلمة في الإذن يجب أن تكون أكبر من الصفر.");
            }

            // Overflow throws OverflowException rather than wrapping past the ordered bound check.
            var cumulativeQuantity = checked(alreadyReceivedQuantity + newReceivingQuantity);

            // Ordered 100, already 60, new 50 gives 110, which is rejected. New 40 gives 100,
            // which is accepted and resolved.
            if (cumulativeQuantity > orderedQuantity)
            {
                return (false, alreadyReceivedQuantity, false,
                    $"الكمية المستلمة التراكمية ({cumulativeQuantity}) تتجاوز إجمالي الكمية المطلوبة في أمر التوريد ({orderedQuantity}).");
            }

            // The order is resolved only when the cumulative total exactly reaches the ordered
            // quantity; any smaller total stays open.
            var isResolved = cumulativeQuantity == orderedQuantity;

            return (true, cumulativeQuantity, isResolved, string.Empty);
        }

        /// <summary>
        /// Validates consumable disbursement against workstation quotas to prevent overspend.
        /// </summary>
        public static (bool isValid, int remainingAfterDisbursement, string reason) ValidateQuotaConsumption(
            int allocatedQuota,
            int consumedQuota,
            int requestedQuantity)
        {
            // A non-positive request is rejected first, still reporting the current remaining
            // quota.
            if (requestedQuantity <= 0)
            {
                return (false, allocatedQuota - consumedQuota, "الكمية المطلوب صرفها يجب أن تكون أكبر من الصفر.");
            }

            // Remaining can be negative when consumed exceeds allocated, and then any positive
            // request fails the next check.
            var remainingBefore = allocatedQuota - consumedQuota;
            // Allocated 10, consumed 7, request 3 leaves 0 and passes; request 4 fails with
            // remaining 3.
            if (requestedQuantity > remainingBefore)
            {
                return (false, remainingBefore, $"الكمية المطلوبة ({requestedQuantity}) تتجاوز الحصة المتبقية لمحطة العمل ({remainingBefore}).");
            }

            var remainingAfter = remainingBefore - requestedQuantity;
            return (true, remainingAfter, string.Empty);
        }

        /// <summary>
        /// Feature access resolution applying category-level bundle checks over discrete feature provisions.
        /// </summary>
        public static bool IsFeatureEnabled(
            bool hasAllExpansionsActive,
            ExpansionFeatureCode featureCode,
            IReadOnlySet<ExpansionFeatureCode>? enabledFeatures = null)
        {
            // The all-expansions flag overrides the set, so the specific feature code is not
            // consulted.
            if (hasAllExpansionsActive)
            {
                return true;
            }

            // Without the flag, a null set denies every feature.
            return enabledFeatures != null && enabledFeatures.Contains(featureCode);
        }
    }
}
