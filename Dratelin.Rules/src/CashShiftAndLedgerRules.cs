/*
 * Computes cash-drawer and ledger figures from plain inputs: the expected drawer balance for a
 * shift, the gap between that balance and a counted amount, whether a box-to-box cash transfer is
 * allowed, how a customer payment is split across open receivables, and a day's totals. Each
 * method is static, keeps no state, and depends only on its arguments. The expected physical cash
 * from EvaluateShiftExpectedBalance is what EvaluateShiftDelta takes as its expected figure and
 * ValidateCashTransfer as its optional source balance. Checks return a result object with an
 * Arabic message rather than throwing. Only bad arguments and checked overflow throw.
 */
namespace Dratelin.Rules;

/// <summary>
/// Result of a shift's expected-balance calculation. The three non-physical totals are net signed
/// sums, so any of them can be negative.
/// </summary>
public sealed record CashShiftExpectedBalanceEvaluation(
    long OpeningBalanceMinor,
    long TotalCashIncomingMinor,
    long TotalCashOutgoingMinor,
    long ExpectedPhysicalCashMinor,
    long TotalExternalCardIncomingMinor,
    long TotalExternalTransferOrWalletIncomingMinor,
    long TotalPartyReceivableMinor,
    int PhysicalIncomingMovementsCount,
    int PhysicalOutgoingMovementsCount
);

/// <summary>
/// Result of comparing counted cash with expected cash. The three flags come from the sign of
/// DeltaMinor, which is counted minus expected.
/// </summary>
public sealed record CashShiftDeltaEvaluation(
    long ExpectedCashMinor,
    long ActualCountedCashMinor,
    long DeltaMinor,
    bool HasDiscrepancy,
    bool IsSurplus,
    bool IsShortage,
    bool RequiresManagerApproval,
    string SummaryAr
);

/// <summary>
/// Outcome of a transfer check. ErrorCode and ErrorMessageAr are both null exactly when IsValid is
/// true.
/// </summary>
public sealed record CashTransferValidationResult(
    bool IsValid,
    string? ErrorCode,
    string? ErrorMessageAr
);

/// <summary>
/// One receivable's share of a payment, and its balance left after that share is applied.
/// </summary>
public sealed record CustomerReceivableAllocationItem(
    Guid SourceId,
    long AllocatedMinor,
    long RemainingBalanceAfterAllocationMinor
);

/// <summary>
/// Result of splitting a payment across receivables. On any rejection, Allocations is empty and the
/// whole payment is reported as unallocated, except for a non-positive payment, which is reported
/// as zero.
/// </summary>
public sealed record CustomerReceivableAllocationPlan(
    bool IsValid,
    long TotalPaymentAmountMinor,
    long TotalAllocatedMinor,
    long RemainingUnallocatedPaymentMinor,
    CustomerReceivableAllocationItem[] Allocations,
    string? ErrorMessageAr
);

/// <summary>
/// Daily totals. The scalar sales, returns, expense, transfer, refund and collected-receivable
/// figures are copied through unchanged. Only the collection totals and counts are built from
/// movements.
/// </summary>
public sealed record DailyFinancialMetricsEvaluation(
    long GrossConfirmedSalesMinor,
    long ConfirmedReturnsMinor,
    long NetSalesMinor,
    long TotalCashCollectionsMinor,
    long TotalExternalCardCollectionsMinor,
    long TotalTransferOrWalletCollectionsMinor,
    long TotalReceivableRecognizedMinor,
    long TotalReceivableCollectedMinor,
    long TotalStandaloneExpensesMinor,
    long TotalCashTransfersBetweenBoxesMinor,
    long TotalCashRefundsDisbursedMinor,
    long TotalPendingLocalCollectionsMinor,
    int ConfirmedMovementsCount,
    int PendingLocalMovementsCount
);

public static class CashShiftAndLedgerRules
{
    /// <summary>
    /// Sorts each positive movement into either the physical drawer or one of three non-drawer
    /// buckets, then derives the expected drawer cash. Example: opening 10000, cash in 2500, cash
    /// out 4000 gives 8500.
    /// </summary>
    public static CashShiftExpectedBalanceEvaluation EvaluateShiftExpectedBalance(
        long openingBalanceMinor,
        IEnumerable<(CollectionPaymentMethod Method, CashMovementDirection Direction, long AmountMinor)> movements)
    {
        // A negative opening balance throws ArgumentOutOfRangeException. The expected result below
        // can still go negative when outflows exceed the opening plus inflows.
        ArgumentOutOfRangeException.ThrowIfNegative(openingBalanceMinor);
        ArgumentNullException.ThrowIfNull(movements);

        long totalCashIn = 0L;
        long totalCashOut = 0L;
        long totalExternalCard = 0L;
        long totalExternalTransferOrWallet = 0L;
        long totalPartyReceivable = 0L;
        int physicalIncomingCount = 0;
        int physicalOutgoingCount = 0;

        foreach (var (method, direction, amount) in movements)
        {
            // Zero and negative amounts are skipped entirely and are not counted, so direction
            // alone carries the sign.
            if (amount <= 0L)
                continue;

            // The helper decides which payment methods move physical cash. A method it accepts
            // never reaches the switch below.
            bool affectsPhysicalBox = RepairFinanceRules.AffectsPhysicalDrawerCash(method);
            if (affectsPhysicalBox)
            {
                // A drawer movement whose direction is neither Inbound nor Outbound is ignored and
                // not counted.
                if (direction == CashMovementDirection.Inbound)
                {
                    totalCashIn = checked(totalCashIn + amount);
                    physicalIncomingCount++;
                }
                else if (direction == CashMovementDirection.Outbound)
                {
                    totalCashOut = checked(totalCashOut + amount);
                    physicalOutgoingCount++;
                }
            }
            else
            {
                // Non-drawer buckets are netted. Inbound adds and every other direction subtracts,
                // so inbound 300 plus outbound 100 on card gives 200.
                long signedAmount = direction == CashMovementDirection.Inbound ? amount : -amount;
                // Methods other than these three fall through without effect.
                switch (method)
                {
                    case CollectionPaymentMethod.ExternalCard:
                        totalExternalCard = checked(totalExternalCard + signedAmount);
                        break;
                    case CollectionPaymentMethod.ExternalTransferOrWallet:
                        totalExternalTransferOrWallet = checked(totalExternalTransferOrWallet + signedAmount);
                        break;
                    case CollectionPaymentMethod.CustomerReceivable:
                        totalPartyReceivable = checked(totalPartyReceivable + signedAmount);
                        break;
                }
            }
        }

        // Overflow here or in any accumulation above throws OverflowException instead of wrapping.
        long expectedPhysical = checked(openingBalanceMinor + totalCashIn - totalCashOut);

        return new CashShiftExpectedBalanceEvaluation(
            OpeningBalanceMinor: openingBalanceMinor,
            TotalCashIncomingMinor: totalCashIn,
            TotalCashOutgoingMinor: totalCashOut,
            ExpectedPhysicalCashMinor: expectedPhysical,
            TotalExternalCardIncomingMinor: totalExternalCard,
            TotalExternalTransferOrWalletIncomingMinor: totalExternalTransferOrWallet,
            TotalPartyReceivableMinor: totalPartyReceivable,
            PhysicalIncomingMovementsCount: physicalIncomingCount,
            PhysicalOutgoingMovementsCount: physicalOutgoingCount
        );
    }

    /// <summary>
    /// Compares a counted amount with an expected one. Example: expected 8500 and counted 8200
    /// gives delta -300, a shortage, and a summary that states 300.
    /// </summary>
    public static CashShiftDeltaEvaluation EvaluateShiftDelta(long expectedCashMinor, long actualCountedCashMinor)
    {
        // Only the counted amount is range-checked. A negative expected value is accepted and
        // simply makes the delta larger.
        ArgumentOutOfRangeException.ThrowIfNegative(actualCountedCashMinor);

        long delta = checked(actualCountedCashMinor - expectedCashMinor);
        bool hasDiscrepancy = delta != 0L;
        bool isSurplus = delta > 0L;
        bool isShortage = delta < 0L;
        // There is no tolerance: any nonzero delta, even one minor unit, needs manager approval.
        bool requiresManagerApproval = hasDiscrepancy;

        // Builds an Arabic summary. The shortage branch prints the absolute value so that the
        // number shown is positive.
        string summaryAr = delta == 0L
            ? "العد الفعلي متطابق تماماً مع النقدية المتوقعة بالصندوق."
            : delta > 0L
                ? $"يوجد فائض نقدي بالصندوق قدره {delta} وحدة صغرى يتطلب اعتماد المدير."
                : $"يوجد عجز نقدي بالصندوق قدره {Math.Abs(delta)} وحدة صغرى يتطلب اعتماد المدير.";

        return new CashShiftDeltaEvaluation(
            ExpectedCashMinor: expectedCashMinor,
            ActualCountedCashMinor: actualCountedCashMinor,
            DeltaMinor: delta,
            HasDiscrepancy: hasDiscrepancy,
            IsSurplus: isSurplus,
            IsShortage: isShortage,
            RequiresManagerApproval: requiresManagerApproval,
            SummaryAr: summaryAr
        );
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns at the first failure, so only one error code is
    /// ever reported. Reordering the checks changes which code a caller sees when several apply.
    /// </summary>
    public static CashTransferValidationResult ValidateCashTransfer(
        Guid sourceBranchId,
        Guid destBranchId,
        Guid sourceCashBoxId,
        Guid destCashBoxId,
        long amountMinor,
        long? sourceExpectedPhysicalCashMinor = null)
    {
        if (sourceBranchId == Guid.Empty || destBranchId == Guid.Empty)
        {
            return new CashTransferValidationResult(
                IsValid: false,
                ErrorCode: "BRANCH_REQUIRED",
                ErrorMessageAr: "معرف الفرع إلزامي."
            );
        }

        // Only transfers inside one branch pass. Different branch IDs are rejected before the
        // boxes are looked at.
        if (sourceBranchId != destBranchId)
        {
            return new CashTransferValidationResult(
                IsValid: false,
                ErrorCode: "CROSS_BRANCH_TRANSFER_NOT_SUPPORTED",
                ErrorMessageAr: "التحويل النقدي بين صناديق فروع مختلفة غير متاح في النطاق الحالي."
            );
        }

        if (sourceCashBoxId == Guid.Empty || destCashBoxId == Guid.Empty)
        {
            return new CashTransferValidationResult(
                IsValid: false,
                ErrorCode: "CASH_BOX_REQUIRED",
                ErrorMessageAr: "يجب تحديد طرفي التحويل بدقة."
            );
        }

        if (sourceCashBoxId == destCashBoxId)
        {
            return new CashTransferValidationResult(
                IsValid: false,
                ErrorCode: "IDENTICAL_CASH_BOXES",
                ErrorMessageAr: "لا يمكن التحويل من وإلى نفس الصندوق."
            );
        }

        // This is checked after the box IDs, so a zero amount between identical boxes reports
        // IDENTICAL_CASH_BOXES.
        if (amountMinor <= 0L)
        {
            return new CashTransferValidationResult(
                IsValid: false,
                ErrorCode: "INVALID_AMOUNT",
                ErrorMessageAr: "مبلغ التحويل يجب أن يكون أكبر من الصفر."
            );
        }

        // The balance check runs only when a source balance is supplied. An amount equal to that
        // balance passes. A negative supplied balance rejects every positive amount.
        if (sourceExpectedPhysicalCashMinor.HasValue && amountMinor > sourceExpectedPhysicalCashMinor.Value)
        {
            return new CashTransferValidationResult(
                IsValid: false,
                ErrorCode: "INSUFFICIENT_SOURCE_CASH",
                ErrorMessageAr: "رصيد النقدية المتاح في الصندوق المصدر لا يكفي لإتمام هذا التحويل."
            );
        }

        return new CashTransferValidationResult(
            IsValid: true,
            ErrorCode: null,
            ErrorMessageAr: null
        );
    }

    /// <summary>
    /// Produces a plan for applying one payment either to a named receivable or, by default, to the
    /// open receivables in the order given.
    /// </summary>
    public static CustomerReceivableAllocationPlan AllocateCustomerReceivablePayment(
        long paymentAmountMinor,
        IEnumerable<(Guid SourceId, long RemainingBalanceMinor)> openReceivables,
        Guid? explicitSourceId = null)
    {
        // A non-positive payment is rejected before the receivables are read. In that case a null
        // sequence does not throw.
        if (paymentAmountMinor <= 0L)
        {
            return new CustomerReceivableAllocationPlan(
                IsValid: false,
                TotalPaymentAmountMinor: 0L,
                TotalAllocatedMinor: 0L,
                RemainingUnallocatedPaymentMinor: 0L,
                Allocations: [],
                ErrorMessageAr: "مبلغ التحصيل يجب أن يكون أكبر من الصفر."
            );
        }

        // Only receivables with a positive balance are kept. Fully paid or negative entries can
        // therefore be neither targeted nor filled.
        var list = openReceivables.Where(r => r.RemainingBalanceMinor > 0L).ToList();
        long totalDebt = list.Sum(r => r.RemainingBalanceMinor);

        if (list.Count == 0 || totalDebt <= 0L)
        {
            return new CustomerReceivableAllocationPlan(
                IsValid: false,
                TotalPaymentAmountMinor: paymentAmountMinor,
                TotalAllocatedMinor: 0L,
                RemainingUnallocatedPaymentMinor: paymentAmountMinor,
                Allocations: [],
                ErrorMessageAr: "لا توجد ذمم مدينة مستحقة على هذا العميل."
            );
        }

        // Overpayment is rejected as a whole rather than partly applied. This guarantees that the
        // sequential loop below always places the full payment.
        if (paymentAmountMinor > totalDebt)
        {
            return new CustomerReceivableAllocationPlan(
                IsValid: false,
                TotalPaymentAmountMinor: paymentAmountMinor,
                TotalAllocatedMinor: 0L,
                RemainingUnallocatedPaymentMinor: paymentAmountMinor,
                Allocations: [],
                ErrorMessageAr: $"مبلغ السداد ({paymentAmountMinor}) يتجاوز إجمالي المديونية المستحقة ({totalDebt})."
            );
        }

        var allocations = new List<CustomerReceivableAllocationItem>();
        long remainingToAllocate = paymentAmountMinor;

        // An empty explicit ID is treated the same as no ID and falls through to sequential
        // allocation.
        if (explicitSourceId.HasValue && explicitSourceId.Value != Guid.Empty)
        {
            // FirstOrDefault on a value tuple returns a default tuple, whose SourceId is
            // Guid.Empty, when nothing matches. The check on the next line relies on that to
            // detect a miss. If IDs repeat, the first match is used.
            var target = list.FirstOrDefault(r => r.SourceId == explicitSourceId.Value);
            if (target.SourceId == Guid.Empty)
            {
                return new CustomerReceivableAllocationPlan(
                    IsValid: false,
                    TotalPaymentAmountMinor: paymentAmountMinor,
                    TotalAllocatedMinor: 0L,
                    RemainingUnallocatedPaymentMinor: paymentAmountMinor,
                    Allocations: [],
                    ErrorMessageAr: "الفاتورة المحددة للسداد غير موجودة أو سُددت بالكامل."
                );
            }

            // The named receivable must absorb the whole payment. Any excess is not spread to
            // other receivables, so the payment is refused instead.
            if (paymentAmountMinor > target.RemainingBalanceMinor)
            {
                return new CustomerReceivableAllocationPlan(
                    IsValid: false,
                    TotalPaymentAmountMinor: paymentAmountMinor,
                    TotalAllocatedMinor: 0L,
                    RemainingUnallocatedPaymentMinor: paymentAmountMinor,
                    Allocations: [],
                    ErrorMessageAr: "المبلغ المطلوب سداده يتجاوز متبقي الفاتورة المحددة."
                );
            }

            allocations.Add(new CustomerReceivableAllocationItem(
                SourceId: target.SourceId,
                AllocatedMinor: paymentAmountMinor,
                RemainingBalanceAfterAllocationMinor: target.RemainingBalanceMinor - paymentAmountMinor
            ));

            return new CustomerReceivableAllocationPlan(
                IsValid: true,
                TotalPaymentAmountMinor: paymentAmountMinor,
                TotalAllocatedMinor: paymentAmountMinor,
                RemainingUnallocatedPaymentMinor: 0L,
                Allocations: allocations.ToArray(),
                ErrorMessageAr: null
            );
        }

        // Fills receivables in enumeration order with no sorting, so the caller's ordering decides
        // priority. Example: a payment of 700 against balances 500 and 400 gives 500 (leaving 0)
        // and 200 (leaving 200).
        foreach (var receivable in list)
        {
            // Stops once the payment is used up. Later receivables get no entry at all, not even a
            // zero entry.
            if (remainingToAllocate <= 0L)
                break;

            long allocateAmt = Math.Min(receivable.RemainingBalanceMinor, remainingToAllocate);
            remainingToAllocate -= allocateAmt;

            allocations.Add(new CustomerReceivableAllocationItem(
                SourceId: receivable.SourceId,
                AllocatedMinor: allocateAmt,
                RemainingBalanceAfterAllocationMinor: receivable.RemainingBalanceMinor - allocateAmt
            ));
        }

        // Because the payment cannot exceed the total debt, remainingToAllocate is 0 at this
        // point.
        return new CustomerReceivableAllocationPlan(
            IsValid: true,
            TotalPaymentAmountMinor: paymentAmountMinor,
            TotalAllocatedMinor: paymentAmountMinor - remainingToAllocate,
            RemainingUnallocatedPaymentMinor: remainingToAllocate,
            Allocations: allocations.ToArray(),
            ErrorMessageAr: null
        );
    }

    /// <summary>
    /// Aggregates one day's movements by settlement status and method, and passes the other figures
    /// through unchanged. Unlike the shift calculation, cash here is matched by the Cash method
    /// itself rather than through the drawer helper.
    /// </summary>
    public static DailyFinancialMetricsEvaluation EvaluateDailyMetrics(
        long grossSalesMinor,
        long returnsMinor,
        long standaloneExpensesMinor,
        long transfersBetweenBoxesMinor,
        long cashRefundsDisbursedMinor,
        IEnumerable<(CollectionPaymentMethod Method, CashMovementDirection Direction, CashMovementSettlementStatus Status, long AmountMinor)> movements,
        long receivableCollectedMinor = 0L)
    {
        ArgumentNullException.ThrowIfNull(movements);

        long cashIn = 0L;
        long cardIn = 0L;
        long walletIn = 0L;
        long receivableIn = 0L;
        long pendingLocal = 0L;
        int confirmedCount = 0;
        int pendingCount = 0;

        foreach (var (method, direction, status, amount) in movements)
        {
            // Zero and negative amounts are skipped before the status is checked, so they appear
            // in no count.
            if (amount <= 0L) continue;

            // Pending local movements are totalled regardless of direction or method, so an
            // outbound pending amount still adds to the pending total.
            if (status == CashMovementSettlementStatus.PendingLocal)
            {
                pendingLocal = checked(pendingLocal + amount);
                pendingCount++;
                continue;
            }

            // Movements under conflict review are left out of both counts and every total.
            if (status == CashMovementSettlementStatus.ConflictReview)
                continue;

            // Every other status counts as confirmed, including outbound movements, which add to
            // the count but to no total.
            confirmedCount++;
            if (direction == CashMovementDirection.Inbound)
            {
                switch (method)
                {
                    case CollectionPaymentMethod.Cash:
                        cashIn = checked(cashIn + amount);
                        break;
                    case CollectionPaymentMethod.ExternalCard:
                        cardIn = checked(cardIn + amount);
                        break;
                    case CollectionPaymentMethod.ExternalTransferOrWallet:
                        walletIn = checked(walletIn + amount);
                        break;
                    case CollectionPaymentMethod.CustomerReceivable:
                        receivableIn = checked(receivableIn + amount);
                        break;
                }
            }
        }

        // Net sales can be negative when returns exceed gross sales. Only overflow throws.
        long net = checked(grossSalesMinor - returnsMinor);

        return new DailyFinancialMetricsEvaluation(
            GrossConfirmedSalesMinor: grossSalesMinor,
            ConfirmedReturnsMinor: returnsMinor,
            NetSalesMinor: net,
            TotalCashCollectionsMinor: cashIn,
            TotalExternalCardCollectionsMinor: cardIn,
            TotalTransferOrWalletCollectionsMinor: walletIn,
            TotalReceivableRecognizedMinor: receivableIn,
            TotalReceivableCollectedMinor: receivableCollectedMinor,
            TotalStandaloneExpensesMinor: standaloneExpensesMinor,
            TotalCashTransfersBetweenBoxesMinor: transfersBetweenBoxesMinor,
            TotalCashRefundsDisbursedMinor: cashRefundsDisbursedMinor,
            TotalPendingLocalCollectionsMinor: pendingLocal,
            ConfirmedMovementsCount: confirmedCount,
            PendingLocalMovementsCount: pendingCount
        );
    }
}
