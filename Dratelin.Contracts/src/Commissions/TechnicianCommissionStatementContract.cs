/*
 * Data shapes for a technician's commission statement. A header record carries tenant, branch and
 * employee identity, an optional date filter, summary totals and the list of per-accrual line
 * items. Every money amount is a long integer.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Commissions;

/// <summary>
/// One accrual line. Several descriptive fields are nullable, but all amount fields and both status
/// fields are not.
/// </summary>
public sealed record TechnicianCommissionStatementItemContract(
    Guid AccrualId,
    string AccrualNumber,
    DateTimeOffset DateUtc,
    string? TaskCode,
    string? TaskTitleAr,
    string? SourceDocumentNumber,
    string? RuleCode,
    long BaseAmountMinor,
    string? RateDescriptionAr,
    long AccruedAmountMinor,
    string StatusCode,
    string StatusLabelAr,
    string? PayoutNumber,
    DateTimeOffset? PaidAtUtc,
    long AdjustedAmountMinor,
    long NetPayableMinor);

/// <summary>
/// Both filter bounds are nullable, so either end of the date range can be left open.
/// </summary>
public sealed record TechnicianCommissionStatementContract(
    Guid TenantId,
    Guid BranchId,
    Guid EmployeeId,
    string EmployeeDisplayName,
    DateTimeOffset? FilterFromUtc,
    DateTimeOffset? FilterToUtc,
    long TotalAccruedMinor,
    long TotalApprovedForPayoutMinor,
    long TotalPaidMinor,
    long TotalPendingConditionMinor,
    long TotalAdjustmentsMinor,
    long NetRemainingUnpaidMinor,
    IReadOnlyList<TechnicianCommissionStatementItemContract> Items);
