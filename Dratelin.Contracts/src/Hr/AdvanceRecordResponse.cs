/*
 * Defines an immutable positional record carrying one advance's identifiers, amounts, status,
 * optional text fields and timestamps.
 */
using System;

namespace Dratelin.Contracts.Hr;

/// <summary>
/// Amounts are long integers; nullable members, including ApprovedAtUtc, may be null.
/// </summary>
public sealed record AdvanceRecordResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid EmployeeId,
    string AdvanceNumber,
    long RequestedAmountMinor,
    long ApprovedAmountMinor,
    long SettledAmountMinor,
    long RemainingAmountMinor,
    string Status,
    string? RequestReasonAr,
    string? VoucherNumber,
    string? SettlementPeriodYearMonth,
    string? AdjustmentReasonAr,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ApprovedAtUtc);
