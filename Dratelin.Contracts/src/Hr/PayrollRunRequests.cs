/*
 * Immutable request records for preparing, disbursing and cancelling a payroll run.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Hr;

/// <summary>
/// EmployeeIds defaults to null when the caller omits it.
/// </summary>
public sealed record PreparePayrollRunRequest(
    Guid BranchId,
    string PeriodYearMonth,
    DateTimeOffset StartDateUtc,
    DateTimeOffset EndDateUtc,
    List<Guid>? EmployeeIds = null);

/// <summary>
/// OperationId likewise defaults to null.
/// </summary>
public sealed record DisbursePayrollRunRequest(Guid CashBoxId, Guid? OperationId = null);

public sealed record CancelPayrollRunRequest(string CancellationReasonAr);
