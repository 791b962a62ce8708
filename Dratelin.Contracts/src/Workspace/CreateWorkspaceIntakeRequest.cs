/*
 * Immutable positional record carrying the data for one new intake: required identifiers, customer
 * contact, problem text, device serial and quoted price, followed by optional ids, device details,
 * attribute values and deposit settings. Optional members default to null, zero or "CASH", so
 * callers name only what they set.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Workspace;

/// <summary>
/// Equal member values make two requests equal, but the attribute dictionary compares by reference.
/// </summary>
public sealed record CreateWorkspaceIntakeRequest(
    Guid OperationId,
    Guid BranchId,
    string CustomerName,
    string CustomerPhone,
    string ProblemDescription,
    string DeviceSerial,
    long QuotedPriceMinor,
    Guid? CustomerId = null,
    Guid? DeviceId = null,
    Guid? CategoryId = null,
    Guid? BrandId = null,
    Guid? ModelId = null,
    string? UnregisteredModelLabel = null,
    Guid? ServiceTypeId = null,
    string? DeviceImei = null,
    string? DeviceBarcode = null,
    IReadOnlyDictionary<string, string>? AttributeValues = null,
    string? AlternativeContactNote = null,
    int? OfflineCatalogRevisionNumber = null,
    string? VisibleConditionNotesAr = null,
    string? AccessoriesReceivedAr = null,
    string? PlaintextPasscode = null,
    long InitialDepositMinor = 0,
    Guid? OriginWarrantyOrderId = null,
    string? ConsumeDraftKey = null,
    string InitialDepositPaymentMethod = "CASH",
    string? InitialDepositExternalReference = null,
    long AgreedDiagnosticFeeMinor = 0,
    string? VisualInspectionMarksJson = null);
