/*
 * Defines immutable records for editing a repair order's intake details, correcting which customer
 * and device an order belongs to, and deciding warranty eligibility, plus a result record
 * describing an originating order's warranty coverage and eligibility. Every request record
 * carries an ExpectedVersion with its changes.
 */
using System;

namespace Dratelin.Contracts.Repairs;

// ── Additional Commands ──

public sealed record DecideWarrantyEligibilityRequest(
    long ExpectedVersion,
    string DecisionCode,
    string ReasonAr);

/// <summary>
/// Only IntakeSummaryAr is required beyond the version; the other intake fields default to null,
/// and ReasonAr falls back to a fixed Arabic text when the caller omits it.
/// </summary>
public sealed record EditRepairOrderRequest(
    long ExpectedVersion,
    string IntakeSummaryAr,
    string? VisibleConditionNotesAr = null,
    string? AccessoriesReceivedAr = null,
    Guid? ServiceTypeId = null,
    long? InitialEstimatedAmountMinor = null,
    string ReasonAr = "تحديث تشغيلي لبيانات الاستلام");

/// <summary>
/// Unless the caller sets them, IsOfflineExecution is false and SourceChannel is "WEB".
/// </summary>
public sealed record CorrectRepairIdentityRequest(
    long ExpectedVersion,
    Guid TargetCustomerId,
    Guid TargetDeviceId,
    string ReasonAr,
    bool IsOfflineExecution = false,
    string SourceChannel = "WEB");

// ── Additional Results ──

public sealed record WarrantyCheckResultContract(
    Guid OriginOrderId,
    string OriginOrderNumber,
    Guid CustomerId,
    Guid DeviceId,
    string OriginCustodyStatusCode,
    string OriginCustodyStatusLabelAr,
    bool HasActiveWarrantyCoverage,
    int? WarrantyDays,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? EndsAtUtc,
    DateTimeOffset EvaluatedAtUtc,
    string EligibilityCode,
    string EligibilityLabelAr,
    bool RequiresExceptionApprovalToAcceptAsWarranty);
