/*
 * Defines two immutable positional records for desktop snapshot printing: one carries the tenant,
 * branch, document text and print options, and the other reports the profile used, the encoded
 * output and the delivery outcome.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Desktop;

/// <summary>
/// Only TenantId and BranchId are required, so a minimal request defaults to an "INTAKE_RECEIPT" on
/// the "THERMAL_80MM" profile, "CONFIRMED" sync state and a valid offline lease.
/// </summary>
public sealed record DesktopQualifiedSnapshotPrintRequestContract(
    Guid TenantId,
    Guid BranchId,
    Guid? SnapshotId = null,
    string DocumentKind = "INTAKE_RECEIPT",
    string DocumentNumber = "",
    string HeaderTitleAr = "إيصال استلام صيانة",
    string BrandDisplayNameAr = "مركز صيانة",
    string? BranchPhoneDisplay = null,
    string? BranchAddressDisplay = null,
    string RequestedProfile = "THERMAL_80MM",
    IReadOnlyList<string>? AvailableProfiles = null,
    string SyncStateCode = "CONFIRMED",
    bool IsOfflineLeaseValid = true,
    bool IsReprint = false,
    string? ReprintReasonAr = null,
    string? BarcodeValue = null,
    string? QrPayload = null,
    string? SubtitleAr = null,
    string? AmountDisplayAr = null,
    bool SimulateTransportFault = false);

/// <summary>
/// None of the fifteen members has a default, so every value must be supplied; requested and
/// effective profiles are kept side by side with the fallback flag.
/// </summary>
public sealed record DesktopQualifiedSnapshotPrintResultContract(
    string RequestedProfile,
    string EffectiveProfile,
    bool FallbackApplied,
    string FallbackReasonAr,
    string OutputFormat,
    string ContentType,
    string PayloadBase64,
    int ByteLength,
    bool PrintedSuccessfully,
    string DeliveryStatusCode,
    string FaultMessageAr,
    bool HasPendingLocalWarning,
    string PendingLocalWarningAr,
    string DecodedBarcodeToken,
    DateTimeOffset ExecutedAtUtc);
