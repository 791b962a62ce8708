/*
 * Immutable request holding one technician's commission settlement inputs for a repair order: the
 * order total, eligible commission, collected amount and prior accrued amount, all as long
 * minor-unit values.
 */
using System;

namespace Dratelin.Contracts.Hr;

public sealed record RecordProportionalSettlementRequest(
    Guid BranchId,
    Guid RepairOrderId,
    string RepairOrderNumber,
    Guid CommissionAccrualId,
    Guid TechnicianId,
    long TotalOrderAmountMinor,
    long EligibleCommissionMinor,
    long TotalCollectedAmountMinor,
    long PriorCumulativeAccruedMinor);
