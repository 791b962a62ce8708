/*
 * An immutable positional record that carries one order row for a workspace view: identifiers,
 * customer and device text, status codes with matching Arabic labels, money amounts and a version
 * number. Trailing parameters have defaults, so callers may omit them, and the record compares by
 * value.
 */
using System;

namespace Dratelin.Contracts.Workspace;

/// <summary>
/// Amounts suffixed Minor are whole integers in minor units. WorkStatusLabelAr defaults to null at
/// runtime despite its non-nullable type.
/// </summary>
public sealed record WorkspaceOrderRowContract(
    Guid OrderId,
    string OrderNumber,
    Guid BranchId,
    string CustomerName,
    string CustomerPhone,
    string ProblemDescription,
    string DeviceSerial,
    string WorkflowStatusCode,
    long QuotedPriceMinor,
    string ReconciliationStatus,
    string ReconciliationNoteAr,
    long Version,
    DateTimeOffset CreatedAtUtc,
    Guid? CustomerId = null,
    Guid? DeviceId = null,
    Guid? CategoryId = null,
    string WorkStatusLabelAr = null!,
    string CustodyStatusCode = "IN_BRANCH",
    string CustodyStatusLabelAr = "بالفرع",
    string PaymentStatusCode = "UNPAID",
    string PaymentStatusLabelAr = "غير مسدد",
    long BalanceDueMinor = 0,
    long NetPaidMinor = 0,
    string? AssignedWorkerName = null,
    DateTimeOffset? WarrantyEndsAtUtc = null,
    bool IsClosedLocked = false,
    long UnsettledCreditMinor = 0,
    long PendingLocalAmountMinor = 0);
