/*
 * Centralizes repair-order rules as static functions that depend only on their arguments. These
 * functions map work, custody and warranty-eligibility enums to stable codes and Arabic labels and
 * parse codes back. They also decide which states start a warranty or require a passcode purge,
 * and validate work transitions and customer delivery. Both validators check conditions in a fixed
 * order and return on the first failure, so earlier checks decide the reported error code.
 * Delivery validation reuses IsExitedCustody and RequiresAutomaticPasscodePurge and builds every
 * rejection through two private helpers, while transition validation ranks statuses through
 * GetWorkStageOrder. ComputeWarrantyWindow builds the window that
 * EvaluateWarrantyReturnEligibility later judges.
 */
using System;

namespace Dratelin.Rules;

/// <summary>
/// Immutable result of ComputeWarrantyWindow: EndsAtUtc is StartsAtUtc plus WarrantyDays whole
/// days, and EvaluateWarrantyReturnEligibility treats both ends as inside the window.
/// </summary>
public sealed record WarrantyWindowSpan(
    DateTimeOffset StartsAtUtc,
    DateTimeOffset EndsAtUtc,
    int WarrantyDays);

/// <summary>
/// Holds no fields, so every result depends only on the arguments passed in.
/// </summary>
public static class RepairStateRules
{
    /// <summary>
    /// Maps the two terminal outcomes directly; unlike the overloads below it ignores configured
    /// days and throws for any value outside the two named states instead of returning false.
    /// </summary>
    public static bool StartsWarrantyWindow(RepairTerminalState terminalState) => terminalState switch
    {
        RepairTerminalState.DeliveredRepaired => true,
        RepairTerminalState.ReturnedUnrepaired => false,
        _ => throw new ArgumentOutOfRangeException(
            nameof(terminalState),
            terminalState,
            "Unknown terminal repair state."),
    };

    /// <summary>
    /// Indicates whether a repaired delivery must start the configured warranty window.
    /// </summary>
    /// <param name="exitCustodyStatus">Actual branch custody status at domain exit.</param>
    /// <param name="configuredWarrantyDays">Snapshot of the branch configuration for this order.</param>
    public static bool StartsWarrantyWindow(
        RepairCustodyStatus exitCustodyStatus,
        int configuredWarrantyDays) =>
        exitCustodyStatus == RepairCustodyStatus.DeliveredRepaired &&
        configuredWarrantyDays > 0;

    /// <summary>
    /// True only for DeliveredRepaired with a validated positive warranty window.
    /// </summary>
    public static bool StartsWarrantyWindow(RepairLifecycleState state, int configuredWarrantyDays) =>
        state == RepairLifecycleState.DeliveredRepaired && configuredWarrantyDays > 0;

    /// <summary>
    /// Both exit states trigger a purge, so a unit returned unrepaired is treated the same as a
    /// repaired delivery; ValidateDeliveryEligibility passes its derived exit state here.
    /// </summary>
    public static bool RequiresAutomaticPasscodePurge(RepairCustodyStatus custodyStatus) =>
        custodyStatus is RepairCustodyStatus.DeliveredRepaired or RepairCustodyStatus.ReturnedUnrepaired;

    /// <summary>
    /// Same two states as the purge rule; used as the custody half of the terminal lock in both
    /// validators, so in-branch, vendor and in-transit orders are not considered exited.
    /// </summary>
    public static bool IsExitedCustody(RepairCustodyStatus custodyStatus) =>
        custodyStatus is RepairCustodyStatus.DeliveredRepaired or RepairCustodyStatus.ReturnedUnrepaired;

    // --- Foundational Mappings & Labels ---

    public static string ToCode(RepairWorkStatus status) => status switch
    {
        RepairWorkStatus.Received => "RECEIVED",
        RepairWorkStatus.Inspecting => "INSPECTING",
        RepairWorkStatus.WaitingCustomerApproval => "WAITING_APPROVAL",
        RepairWorkStatus.WaitingParts => "WAITING_PARTS",
        RepairWorkStatus.InRepair => "IN_REPAIR",
        RepairWorkStatus.ReadyForPickup => "READY_FOR_PICKUP",
        RepairWorkStatus.Unrepairable => "UNREPAIRABLE",
        RepairWorkStatus.QuoteRejected => "QUOTE_REJECTED",
        RepairWorkStatus.Cancelled => "CANCELLED",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unsupported work status."),
    };

    /// <summary>
    /// Unknown values get a generic fallback label rather than an exception, so this overload does
    /// not throw for input that makes ToCode throw.
    /// </summary>
    public static string ToArabicLabel(RepairWorkStatus status) => status switch
    {
        RepairWorkStatus.Received => "مستلم",
        RepairWorkStatus.Inspecting => "قيد الفحص",
        RepairWorkStatus.WaitingCustomerApproval => "بانتظار موافقة العميل",
        RepairWorkStatus.WaitingParts => "بانتظار قطعة غيار",
        RepairWorkStatus.InRepair => "قيد الإصلاح",
        RepairWorkStatus.ReadyForPickup => "جاهز للتسليم",
        RepairWorkStatus.Unrepairable => "غير قابل للإصلاح",
        RepairWorkStatus.QuoteRejected => "مرفوض السعر",
        RepairWorkStatus.Cancelled => "ملغي",
        _ => "غير محدد",
    };

    public static bool TryParseWorkStatus(string? rawCode, out RepairWorkStatus status)
    {
        // Set first so every false return leaves status at the enum default.
        status = default;
        if (string.IsNullOrWhiteSpace(rawCode)) return false;

        // Normalization makes matching case-insensitive, ignores surrounding whitespace and treats
        // hyphens as underscores; for example " ready-for-pickup " becomes READY_FOR_PICKUP and
        // maps to ReadyForPickup.
        string normalized = rawCode.Trim().ToUpperInvariant().Replace('-', '_');
        switch (normalized)
        {
            case "RECEIVED": status = RepairWorkStatus.Received; return true;
            // Legacy aliases
            case "INSPECTING":
            case "DIAGNOSING":
                status = RepairWorkStatus.Inspecting; return true;
            case "WAITING_APPROVAL":
            case "WAITING_CUSTOMER_APPROVAL":
                status = RepairWorkStatus.WaitingCustomerApproval; return true;
            case "WAITING_PARTS": status = RepairWorkStatus.WaitingParts; return true;
            case "IN_REPAIR": status = RepairWorkStatus.InRepair; return true;
            case "READY_FOR_PICKUP":
            // The short READY alias is accepted alongside the canonical code that ToCode emits, so
            // both parse to ReadyForPickup.
            case "READY":
                status = RepairWorkStatus.ReadyForPickup; return true;
            case "UNREPAIRABLE": status = RepairWorkStatus.Unrepairable; return true;
            case "QUOTE_REJECTED": status = RepairWorkStatus.QuoteRejected; return true;
            // Both spellings parse to Cancelled, but ToCode only ever emits CANCELLED.
            case "CANCELED":
            case "CANCELLED":
                status = RepairWorkStatus.Cancelled; return true;
        }
        // Anything else, including codes belonging to the custody or warranty enums, fails without
        // throwing.
        return false;
    }

    /// <summary>
    /// Throws for undefined values; every code it emits is accepted by TryParseCustodyStatus, so
    /// custody codes round-trip.
    /// </summary>
    public static string ToCode(RepairCustodyStatus status) => status switch
    {
        RepairCustodyStatus.InBranch => "IN_BRANCH",
        RepairCustodyStatus.WithExternalVendor => "WITH_EXTERNAL_VENDOR",
        RepairCustodyStatus.DeliveredRepaired => "DELIVERED_REPAIRED",
        RepairCustodyStatus.ReturnedUnrepaired => "RETURNED_UNREPAIRED",
        RepairCustodyStatus.InTransitBetweenBranches => "IN_TRANSIT_BETWEEN_BRANCHES",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unsupported custody status."),
    };

    public static string ToArabicLabel(RepairCustodyStatus status) => status switch
    {
        RepairCustodyStatus.InBranch => "بالفرع",
        RepairCustodyStatus.WithExternalVendor => "لدى طرف خارجي",
        RepairCustodyStatus.DeliveredRepaired => "سُلّم بعد الإصلاح",
        RepairCustodyStatus.ReturnedUnrepaired => "أُعيد دون إصلاح",
        RepairCustodyStatus.InTransitBetweenBranches => "في الطريق بين الفروع",
        _ => "غير محدد",
    };

    public static bool TryParseCustodyStatus(string? rawCode, out RepairCustodyStatus status)
    {
        status = default;
        if (string.IsNullOrWhiteSpace(rawCode)) return false;

        // Same normalization as TryParseWorkStatus but with no aliases: only the five codes ToCode
        // produces are accepted.
        string normalized = rawCode.Trim().ToUpperInvariant().Replace('-', '_');
        switch (normalized)
        {
            case "IN_BRANCH": status = RepairCustodyStatus.InBranch; return true;
            case "WITH_EXTERNAL_VENDOR": status = RepairCustodyStatus.WithExternalVendor; return true;
            case "DELIVERED_REPAIRED": status = RepairCustodyStatus.DeliveredRepaired; return true;
            case "RETURNED_UNREPAIRED": status = RepairCustodyStatus.ReturnedUnrepaired; return true;
            case "IN_TRANSIT_BETWEEN_BRANCHES": status = RepairCustodyStatus.InTransitBetweenBranches; return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike the other ToCode overloads, an undefined value falls back to NOT_APPLICABLE instead
    /// of throwing, so once stored it cannot be told apart from a real NotApplicable.
    /// </summary>
    public static string ToCode(RepairWarrantyEligibilityStatus status) => status switch
    {
        RepairWarrantyEligibilityStatus.NotApplicable => "NOT_APPLICABLE",
        RepairWarrantyEligibilityStatus.EligibleWithinWindow => "ELIGIBLE_WITHIN_WINDOW",
        RepairWarrantyEligibilityStatus.ExpiredWindow => "EXPIRED_WINDOW",
        RepairWarrantyEligibilityStatus.OriginUnrepairedNoWarranty => "ORIGIN_UNREPAIRED_NO_WARRANTY",
        RepairWarrantyEligibilityStatus.ExceptionApproved => "EXCEPTION_APPROVED",
        RepairWarrantyEligibilityStatus.Rejected => "REJECTED",
        _ => "NOT_APPLICABLE",
    };

    public static string ToArabicLabel(RepairWarrantyEligibilityStatus status) => status switch
    {
        RepairWarrantyEligibilityStatus.NotApplicable => "غير مرتبط بضمان",
        RepairWarrantyEligibilityStatus.EligibleWithinWindow => "مشمول داخل فترة الضمان",
        RepairWarrantyEligibilityStatus.ExpiredWindow => "خارج فترة الضمان",
        RepairWarrantyEligibilityStatus.OriginUnrepairedNoWarranty => "الطلب الأصلي أُعيد دون إصلاح بلا ضمان",
        RepairWarrantyEligibilityStatus.ExceptionApproved => "مقبول باستثناء ضمان مسبب",
        RepairWarrantyEligibilityStatus.Rejected => "غير مشمول بالضمان",
        _ => "غير محدد",
    };

    /// <summary>
    /// Checks run in priority order: overpayment first, then a zero payable, then exact payment,
    /// then partial and unpaid, each split by whether a pending local amount exists. Example:
    /// payable 10000, paid 4000, pending 2000 reaches the partial-with-pending branch; paid 12000
    /// on the same payable hits the credit branch.
    /// </summary>
    public static string DescribePaymentStatusArabic(
        long finalPayableMinor,
        long netConfirmedPaidMinor,
        long pendingLocalMinor)
    {
        if (netConfirmedPaidMinor > finalPayableMinor)
            return "رصيد دائن للعميل يتطلب التسوية";

        // Here paid is not above zero, so exactly zero paid gets the no-amount-due label and a
        // negative net paid falls to the fully-paid label.
        if (finalPayableMinor == 0)
            return netConfirmedPaidMinor == 0 ? "بدون مستحق مالي" : "مسدد بالكامل";

        if (netConfirmedPaidMinor == finalPayableMinor)
            return "مسدد بالكامل";

        if (netConfirmedPaidMinor > 0)
            return pendingLocalMinor > 0 ? "مسدد جزئياً + دفعة محلية معلقة" : "مسدد جزئياً";

        return pendingLocalMinor > 0 ? "دفعة محلية بانتظار التأكيد" : "غير مسدد";
    }

    /// <summary>
    /// Mirrors DescribePaymentStatusArabic as stable codes, except that a zero payable reaching the
    /// second check always yields PAID_IN_FULL, including the nothing-paid case the Arabic text
    /// labels separately.
    /// </summary>
    public static string ToPaymentStatusCode(
        long finalPayableMinor,
        long netConfirmedPaidMinor,
        long pendingLocalMinor)
    {
        if (netConfirmedPaidMinor > finalPayableMinor) return "CUSTOMER_CREDIT_DUE";
        if (finalPayableMinor == 0 || netConfirmedPaidMinor == finalPayableMinor) return "PAID_IN_FULL";
        if (netConfirmedPaidMinor > 0) return pendingLocalMinor > 0 ? "PARTIALLY_PAID_WITH_PENDING_LOCAL" : "PARTIALLY_PAID";
        return pendingLocalMinor > 0 ? "PENDING_LOCAL_ONLY" : "UNPAID";
    }

    // --- Transition & Workflow Rules ---

    public static WorkTransitionValidationResult ValidateWorkTransition(
        RepairWorkStatus currentWork,
        RepairCustodyStatus currentCustody,
        bool isClosedLocked,
        RepairWorkStatus targetWork,
        bool isSimplifiedWorkflow,
        System.Collections.Generic.IReadOnlySet<RepairWorkStatus>? configuredEnabledStatuses,
        string? reasonAr)
    {
        // 1. Terminal lock check (closed customer, finally exited)
        if (isClosedLocked || IsExitedCustody(currentCustody))
        {
            // Exited custody is checked before the work status, so an order that has left the
            // branch reports ORDER_CLOSED_LOCKED even when its work status is Cancelled. Every
            // rejection in this method returns at once, so only the first failing rule is
            // reported.
            return new WorkTransitionValidationResult(
                IsAllowed: false,
                ErrorCode: "ORDER_CLOSED_LOCKED",
                ErrorMessageAr: "الطلب مغلق ومقفل بعد إتمام التسليم أو الإلغاء؛ يتطلب التعديل إعادة فتح مصرحة أولاً.",
                RequiresReasonAr: false);
        }

        // 2. Cancellation terminal check
        if (currentWork == RepairWorkStatus.Cancelled)
        {
            return new WorkTransitionValidationResult(
                IsAllowed: false,
                ErrorCode: "ORDER_CANCELLED",
                ErrorMessageAr: "لا يمكن نقل حالة عمل طلب ملغي إلا بعد إعادة فتحه بصلاحية رسمية.",
                RequiresReasonAr: false);
        }

        // 3. Transition to Cancelled status blocked
        if (targetWork == RepairWorkStatus.Cancelled)
        {
            // This precedes the same-state and template checks, so Cancelled as a target is always
            // refused with USE_CANCEL_OPERATION whatever the template allows.
            return new WorkTransitionValidationResult(
                IsAllowed: false,
                ErrorCode: "USE_CANCEL_OPERATION",
                ErrorMessageAr: "إلغاء الطلب يتم حصراً عبر إجراء الإلغاء المخصص بعد التحقق من القطع والدفعات.",
                RequiresReasonAr: false);
        }

        // 4. Same state rejection
        if (currentWork == targetWork)
        {
            return new WorkTransitionValidationResult(
                IsAllowed: false,
                ErrorCode: "SAME_WORK_STATUS",
                ErrorMessageAr: "الطلب موجود بالفعل في حالة العمل المحددة.",
                RequiresReasonAr: false);
        }

        // 5. Branch workflow template enabled statuses whitelist
        if (configuredEnabledStatuses != null && configuredEnabledStatuses.Count > 0)
        {
            // A null or empty set means the branch has no whitelist and every target passes this
            // step.
            if (!configuredEnabledStatuses.Contains(targetWork))
            {
                return new WorkTransitionValidationResult(
                    IsAllowed: false,
                    ErrorCode: "WORK_STATUS_NOT_ENABLED_IN_TEMPLATE",
                    ErrorMessageAr: "حالة العمل المطلوبة غير مفعلة في قالب سير العمل المعتمد لهذا الفرع.",
                    RequiresReasonAr: false);
            }
        }

        // 6. Rejected or Unrepairable final state constraints
        if (currentWork is RepairWorkStatus.QuoteRejected or RepairWorkStatus.Unrepairable)
        {
            // Only the jump to ReadyForPickup is refused; going back to Inspecting or InRepair is
            // allowed but, being a lower stage, needs a reason at step 8.
            if (targetWork == RepairWorkStatus.ReadyForPickup)
            {
                return new WorkTransitionValidationResult(
                    IsAllowed: false,
                    ErrorCode: "CANNOT_MARK_REJECTED_OR_UNREPAIRABLE_READY",
                    ErrorMessageAr: "لا يمكن نقل طلب مرفوض السعر أو غير قابل للإصلاح مباشرة إلى جاهز للتسليم دون إعادة فحص وإصلاح.",
                    RequiresReasonAr: false);
            }
        }

        // 7. Enforce full cycle steps inspection if simple workflow is disabled
        if (!isSimplifiedWorkflow && currentWork == RepairWorkStatus.Received)
        {
            // In the full workflow, the only targets that pass from Received are Inspecting,
            // Unrepairable and QuoteRejected; Cancelled and Received were already refused above.
            if (targetWork is RepairWorkStatus.WaitingCustomerApproval or
                RepairWorkStatus.WaitingParts or
                RepairWorkStatus.InRepair or
                RepairWorkStatus.ReadyForPickup)
            {
                return new WorkTransitionValidationResult(
                    IsAllowed: false,
                    ErrorCode: "EXTENDED_WORKFLOW_REQUIRES_INSPECTION_OR_REPAIR",
                    ErrorMessageAr: "مسار العمل التفصيلي يتطلب المرور بمرحلة الفحص والتشخيص قبل البدء بالإصلاح أو إعلان الجاهزية للتسليم.",
                    RequiresReasonAr: false);
            }
        }

        // 8. Backward movements require audit reason
        int currentOrder = GetWorkStageOrder(currentWork);
        // ReadyForPickup, Unrepairable and QuoteRejected share order 50, so moving among them is
        // not backward; ReadyForPickup to InRepair is 50 to 40 and counts as backward. An
        // undefined status ranks 0, below every known stage.
        int targetOrder = GetWorkStageOrder(targetWork);
        bool movingBackward = targetOrder < currentOrder;

        // Unrepairable and QuoteRejected always need a reason even when reached forward, such as
        // Inspecting to Unrepairable.
        if (movingBackward || targetWork is RepairWorkStatus.Unrepairable or RepairWorkStatus.QuoteRejected)
        {
            // A reason counts only with at least three characters after trimming, so "ok" or "  a
            // " fails.
            if (string.IsNullOrWhiteSpace(reasonAr) || reasonAr.Trim().Length < 3)
            {
                // RequiresReasonAr mirrors movingBackward, so it is false when the reason was
                // demanded only because the target is Unrepairable or QuoteRejected.
                return new WorkTransitionValidationResult(
                    IsAllowed: false,
                    ErrorCode: "TRANSITION_REASON_REQUIRED",
                    ErrorMessageAr: "يرجى تسجيل سبب واضح عند إرجاع حالة العمل لمرحلة سابقة أو تعذر الإصلاح أو رفض السعر.",
                    RequiresReasonAr: movingBackward);
            }
        }

        // Success still reports whether the move was backward, which is the case where a reason
        // was required.
        return new WorkTransitionValidationResult(IsAllowed: true, RequiresReasonAr: movingBackward);
    }

    public static DeliveryValidationResult ValidateDeliveryEligibility(DeliveryValidationInput input)
    {
        // A null input throws ArgumentNullException instead of producing a result.
        ArgumentNullException.ThrowIfNull(input);

        // At most one of these two can be positive: payable 10000 and paid 7500 give a balance due
        // of 2500 and credit 0, while paid 12000 gives due 0 and credit 2000. Both values are
        // carried into every result, including rejections.
        long balanceDueMinor = Math.Max(0, input.FinalPayableMinor - input.NetConfirmedPaidMinor);
        long unsettledCreditMinor = Math.Max(0, input.NetConfirmedPaidMinor - input.FinalPayableMinor);

        // 1. Actor permission
        if (!input.ActorHasDeliverPermission)
        {
            // Permission is checked before any order state, so an actor without it gets a
            // forbidden result even for an already delivered order.
            return RejectForbidden(
                "DELIVER_PERMISSION_REQUIRED",
                "لا تملك صلاحية تسليم الأجهزة للعملاء.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        // 2. Check terminal state & atomic race
        if (input.IsClosedLocked || IsExitedCustody(input.CurrentCustodyStatus))
        {
            // A closed or exited order is refused, so repeating delivery for the same order fails
            // instead of releasing the unit twice.
            return RejectConflict(
                "ORDER_ALREADY_DELIVERED",
                "خرج الجهاز من عهدة الفرع مسبقاً ولا يمكن تكرار التسليم.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        // Vendor and transit custody are refused with distinct codes, so the caller can tell which
        // handover must be recorded first.
        if (input.CurrentCustodyStatus == RepairCustodyStatus.WithExternalVendor)
        {
            return RejectConflict(
                "CUSTODY_WITH_EXTERNAL_VENDOR",
                "الجهاز موجود حالياً في عهدة طرف خارجي؛ يجب تسجيل عودته إلى عهدة الفرع أولاً قبل تسليمه للعميل.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        if (input.CurrentCustodyStatus == RepairCustodyStatus.InTransitBetweenBranches)
        {
            return RejectConflict(
                "CUSTODY_IN_TRANSIT",
                "الجهاز قيد النقل بين الفروع حالياً؛ يجب تأكيد وصوله واستلامه في الفرع الوجهة أولاً قبل تسليمه للعميل.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        RepairCustodyStatus derivedExitCustody;
        bool repairedOutput;

        // 3. Determine deterministic exit state based on work status
        if (input.CurrentWorkStatus == RepairWorkStatus.ReadyForPickup)
        {
            // ReadyForPickup is the only work status that releases a repaired unit; Unrepairable,
            // QuoteRejected and Cancelled all return the device unrepaired, and every other status
            // cannot exit.
            derivedExitCustody = RepairCustodyStatus.DeliveredRepaired;
            repairedOutput = true;
        }
        else if (input.CurrentWorkStatus is RepairWorkStatus.Unrepairable or RepairWorkStatus.QuoteRejected or RepairWorkStatus.Cancelled)
        {
            derivedExitCustody = RepairCustodyStatus.ReturnedUnrepaired;
            repairedOutput = false;
        }
        else
        {
            return RejectConflict(
                "WORK_STATUS_NOT_READY_FOR_EXIT",
                "لا يمكن تسليم الجهاز قبل وصول حالة العمل إلى جاهز للتسليم أو غير قابل للإصلاح أو مرفوض السعر أو ملغي.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        // Match requested exit intent with derived workflow state
        if (input.RequestedExitCustody.HasValue)
        {
            // A null request accepts the derived exit; a given value must equal it, so asking for
            // DeliveredRepaired on an Unrepairable order is refused.
            if (input.RequestedExitCustody.Value != derivedExitCustody)
            {
                return RejectConflict(
                    "EXIT_CUSTODY_MISMATCH",
                    "نوع إخراج العهدة المطلوب لا يتطابق مع النتيجة الفعلية لحالة العمل.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }
        }

        // 4. Unreturned issued parts block
        if (derivedExitCustody == RepairCustodyStatus.ReturnedUnrepaired && input.HasUnreturnedIssuedParts)
        {
            // Issued parts block only the unrepaired exit; a repaired delivery proceeds even when
            // the flag is set.
            return RejectConflict(
                "UNRETURNED_ISSUED_PARTS_BLOCK",
                "توجد قطع غيار مصروفة على هذا الطلب لم تُردّ إلى المخزن؛ يجب ردها أولاً قبل إرجاع الجهاز دون إصلاح.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        // 5. Pending local payments sync block
        if (input.PendingLocalAmountMinor > 0)
        {
            // Any positive pending local amount blocks delivery, whether or not confirmed payments
            // already cover the payable.
            return RejectConflict(
                "PENDING_LOCAL_PAYMENTS_EXIST",
                "توجد دفعات محلية معلقة بانتظار المزامنة والتأكيد؛ يلزم تأكيدها أو تسويتها قبل تسليم الجهاز.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        // 6. Overpayment / credit block
        if (unsettledCreditMinor > 0)
        {
            // Because credit and balance due cannot both be positive, passing this check means
            // only a balance due can remain for step 7.
            return RejectConflict(
                "UNSETTLED_DEPOSIT_CREDIT",
                "إجمالي المبالغ المدفوعة يتجاوز المستحق النهائي للطلب؛ يلزم تسوية ورد فرق الدفعة المقدمة للعميل قبل التسليم.",
                balanceDueMinor,
                unsettledCreditMinor);
        }

        // 7. Outstanding balance release controls
        bool requiresDueBalanceApproval = false;
        // Each due-balance requirement returns its own code in fixed order: online execution, the
        // actor's deferred-delivery permission, branch policy, then a reason of at least three
        // trimmed characters.
        if (balanceDueMinor > 0)
        {
            if (input.IsOfflineExecution)
            {
                return RejectConflict(
                    "ONLINE_EXECUTION_REQUIRED",
                    "التسليم مع وجود مبلغ متبقٍ غير مسموح به أثناء الانقطاع؛ يتطلب اتصالاً مباشراً بالخادم.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            if (!input.ActorHasDeliverWithDuePermission)
            {
                return RejectForbidden(
                    "DELIVER_DUE_PERMISSION_REQUIRED",
                    "يتطلب تسليم الجهاز مع وجود مبلغ متبقٍ صلاحية اعتماد التسليم الآجل.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            if (!input.BranchAllowsDeliveryWithBalanceDue)
            {
                return RejectConflict(
                    "BRANCH_POLICY_DISALLOWS_BALANCE_DUE_DELIVERY",
                    "سياسة الفرع الحالية تمنع تسليم الأجهزة قبل سداد كامل المبلغ المستحق.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            if (string.IsNullOrWhiteSpace(input.DueBalanceApprovalReasonAr) ||
                input.DueBalanceApprovalReasonAr.Trim().Length < 3)
            {
                return RejectConflict(
                    "DUE_BALANCE_REASON_REQUIRED",
                    "يلزم تسجيل سبب واضح لاعتماد تسليم الجهاز مع بقاء مديونية مستحقة.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            // Set only after all four due-balance conditions pass; a fully paid order leaves it
            // false.
            requiresDueBalanceApproval = true;
        }

        // 8. Alternative proof-of-ownership delivery
        bool requiresAlternativeProof = false;
        // Without the original receipt the same pattern applies: online only, a separate
        // permission, then a non-blank recipient name, verification method and reference.
        if (!input.HasOriginalReceipt)
        {
            if (input.IsOfflineExecution)
            {
                return RejectConflict(
                    "ONLINE_EXECUTION_REQUIRED",
                    "التسليم عند فقد إيصال الاستلام يتطلب تحققاً متصلاً بالخادم ولا يُنفذ أوفلاين.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            if (!input.ActorHasDeliverWithProofPermission)
            {
                return RejectForbidden(
                    "DELIVER_PROOF_PERMISSION_REQUIRED",
                    "يتطلب التسليم بدون إيصال الاستلام صلاحية إثبات الملكية البديل.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            if (string.IsNullOrWhiteSpace(input.RecipientName) ||
                string.IsNullOrWhiteSpace(input.VerificationMethod) ||
                string.IsNullOrWhiteSpace(input.VerificationReference))
            {
                return RejectConflict(
                    "ALTERNATIVE_PROOF_INCOMPLETE",
                    "بيانات إثبات الملكية البديل غير مكتملة؛ يلزم تحديد اسم المستلم وطريقة التحقق والمرجع الموثق.",
                    balanceDueMinor,
                    unsettledCreditMinor);
            }

            // Set only when every alternative-proof requirement holds; it is independent of the
            // due-balance flag, so both can be true together.
            requiresAlternativeProof = true;
        }

        // Only the success path reports the derived exit and the release and purge flags. Both
        // flags follow from derivedExitCustody, so a Cancelled order yields
        // WillReleaseRepairedUnit false and a required purge.
        return new DeliveryValidationResult(
            IsValid: true,
            IsPermissionBlocker: false,
            DerivedExitCustody: derivedExitCustody,
            BalanceDueMinor: balanceDueMinor,
            UnsettledCreditMinor: unsettledCreditMinor,
            RequiresDueBalanceApproval: requiresDueBalanceApproval,
            RequiresAlternativeProof: requiresAlternativeProof,
            WillReleaseRepairedUnit: repairedOutput,
            RequiresAutomaticPasscodePurge: RequiresAutomaticPasscodePurge(derivedExitCustody));
    }

    /// <summary>
    /// Returns inclusive warranty validity span from delivery timestamp plus configured days.
    /// </summary>
    public static WarrantyWindowSpan ComputeWarrantyWindow(DateTimeOffset deliveredAtUtc, int warrantyDays)
    {
        // Zero or negative days throw; these are the same values that make the custody and
        // lifecycle StartsWarrantyWindow overloads return false.
        if (warrantyDays <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(warrantyDays),
                "Warranty days must be positive to compute an active window.");

        // AddDays keeps the time of day and offset, so delivery at noon UTC with 30 days ends at
        // noon UTC thirty days later.
        return new WarrantyWindowSpan(
            StartsAtUtc: deliveredAtUtc,
            EndsAtUtc: deliveredAtUtc.AddDays(warrantyDays),
            WarrantyDays: warrantyDays);
    }

    /// <summary>
    /// Evaluates return-request eligibility from the repair order's actual origin custody and coverage span.
    /// Does not mutate any entity state.
    /// </summary>
    public static RepairWarrantyEligibilityStatus EvaluateWarrantyReturnEligibility(
        RepairCustodyStatus originCustodyStatus,
        bool hasActiveCoverage,
        DateTimeOffset? startsAtUtc,
        DateTimeOffset? endsAtUtc,
        DateTimeOffset evaluatedAtUtc)
    {
        // An unrepaired origin is reported first, so it takes precedence even when coverage data
        // is present.
        if (originCustodyStatus == RepairCustodyStatus.ReturnedUnrepaired)
            return RepairWarrantyEligibilityStatus.OriginUnrepairedNoWarranty;

        // Any other non-repaired origin, inactive coverage or a missing bound yields NotApplicable
        // rather than an expiry.
        if (originCustodyStatus != RepairCustodyStatus.DeliveredRepaired ||
            !hasActiveCoverage ||
            !startsAtUtc.HasValue ||
            !endsAtUtc.HasValue)
        {
            return RepairWarrantyEligibilityStatus.NotApplicable;
        }

        // Both bounds are inclusive, and a time before StartsAtUtc is reported as ExpiredWindow
        // just like one after EndsAtUtc. Example: for a window ending at noon, evaluation at noon
        // is eligible and one tick later is expired.
        if (evaluatedAtUtc < startsAtUtc.Value || evaluatedAtUtc > endsAtUtc.Value)
            return RepairWarrantyEligibilityStatus.ExpiredWindow;

        return RepairWarrantyEligibilityStatus.EligibleWithinWindow;
    }

    // --- Private Internal validators ---

    private static int GetWorkStageOrder(RepairWorkStatus status) => status switch
    {
        RepairWorkStatus.Received => 10,
        RepairWorkStatus.Inspecting => 20,
        RepairWorkStatus.WaitingCustomerApproval => 30,
        RepairWorkStatus.WaitingParts => 35,
        RepairWorkStatus.InRepair => 40,
        RepairWorkStatus.ReadyForPickup => 50,
        RepairWorkStatus.Unrepairable => 50,
        RepairWorkStatus.QuoteRejected => 50,
        RepairWorkStatus.Cancelled => 60,
        _ => 0,
    };

    /// <summary>
    /// Rejection caused by a missing permission; IsPermissionBlocker lets callers tell it from
    /// RejectConflict. Both helpers report InBranch as the exit custody with all action flags
    /// false, while keeping the computed balance and credit.
    /// </summary>
    private static DeliveryValidationResult RejectForbidden(string errorCode, string errorMessageAr, long balanceDueMinor, long unsettledCreditMinor)
    {
        return new DeliveryValidationResult(
            IsValid: false,
            IsPermissionBlocker: true,
            DerivedExitCustody: RepairCustodyStatus.InBranch,
            BalanceDueMinor: balanceDueMinor,
            UnsettledCreditMinor: unsettledCreditMinor,
            RequiresDueBalanceApproval: false,
            RequiresAlternativeProof: false,
            WillReleaseRepairedUnit: false,
            RequiresAutomaticPasscodePurge: false,
            ErrorCode: errorCode,
            ErrorMessageAr: errorMessageAr);
    }

    /// <summary>
    /// Rejection for order-state, policy or input conflicts; identical to RejectForbidden except
    /// that IsPermissionBlocker is false.
    /// </summary>
    private static DeliveryValidationResult RejectConflict(string errorCode, string errorMessageAr, long balanceDueMinor, long unsettledCreditMinor)
    {
        return new DeliveryValidationResult(
            IsValid: false,
            IsPermissionBlocker: false,
            DerivedExitCustody: RepairCustodyStatus.InBranch,
            BalanceDueMinor: balanceDueMinor,
            UnsettledCreditMinor: unsettledCreditMinor,
            RequiresDueBalanceApproval: false,
            RequiresAlternativeProof: false,
            WillReleaseRepairedUnit: false,
            RequiresAutomaticPasscodePurge: false,
            ErrorCode: errorCode,
            ErrorMessageAr: errorMessageAr);
    }
}
