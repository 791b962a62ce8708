using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Lightweight device summary record. Provides minimal data for list/summary views.
/// </summary>
public sealed record DeviceSummaryContract(
    Guid DeviceId,
    Guid PrimaryBranchId,
    Guid? CustomerId,
    string? CustomerDisplayName,
    string DeviceCode,
    Guid CategoryId,
    string CategoryDisplayNameAr,
    int AppliedCategoryVersion,
    bool IsCategoryArchived,
    Guid? BrandId,
    string? BrandDisplayName,
    bool IsBrandArchived,
    Guid? ModelId,
    string? ModelDisplayName,
    bool IsModelArchived,
    string? UnregisteredModelLabel,
    string? Color,
    string? DisplaySerialNumber,
    string? DisplayImei,
    string? DisplayBarcode,
    IReadOnlyList<ResolvedDeviceAttributeValueContract> Attributes,
    string? ConditionNotes,
    Guid? AssignedTechnicianUserId,
    string PasscodeMode,
    bool HasStoredPasscode,
    bool CanRevealPasscode,
    string ReconciliationStatus,
    string? ReconciliationNoteAr,
    string Status,
    long Version,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool HasActiveWarranty = false,
    DateTimeOffset? WarrantyEndsAtUtc = null,
    string? ActiveWarrantyOrderNumber = null
);
