/*
 * Defines the immutable request and response records for intake of a customer and a device. The
 * request names either by optional ids or carries inline customer and device details. The response
 * returns both summaries, a catalog snapshot as JSON text and a reconciliation status.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.CustomersAndDevices
{
    /// <summary>
    /// Every parameter from BrandId onward has a default, so callers may omit them; PasscodeMode
    /// defaults to a fixed string rather than null.
    /// </summary>
    public sealed record ResolveIntakeCustomerAndDeviceRequest(
        Guid OperationId,
        Guid BranchId,
        Guid? ExistingCustomerId,
        string? InlineCustomerName,
        string? InlineCustomerPhone,
        string? InlineAlternativeContactNote,
        Guid? ExistingDeviceId,
        Guid CategoryId,
        Guid? BrandId = null,
        Guid? ModelId = null,
        string? UnregisteredModelLabel = null,
        string? Color = null,
        string? SerialNumber = null,
        string? Imei = null,
        string? Barcode = null,
        IReadOnlyDictionary<string, string>? AttributeValues = null,
        string? ConditionNotes = null,
        Guid? AssignedTechnicianUserId = null,
        string PasscodeMode = "InspectWithCustomerNoPasscode",
        string? PlaintextPasscode = null,
        int? OfflineCatalogRevisionNumber = null
    );

    /// <summary>
    /// ReconciliationStatus is a plain string, not an enum, and its note may be null.
    /// </summary>
    public sealed record ResolveIntakeCustomerAndDeviceResponseContract(
        CustomerSummaryContract Customer,
        DeviceSummaryContract Device,
        string AppliedCatalogSnapshotJson,
        string ReconciliationStatus,
        string? ReconciliationNoteAr
    );
}
