/*
 * Holds everything needed to take in one repair order as an immutable record: a required summary
 * and category, plus optional customer, device, service, amount, assignment, deposit and
 * inspection fields that default to null, zero or fixed strings.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Repairs;

/// <summary>
/// Only IntakeSummaryAr and CategoryId must be supplied, so callers can name just the fields they
/// set. Omitted channel and deposit method fall back to "WEB" and "CASH". As a record it compares
/// by value, but DeviceAttributes is compared by dictionary reference.
/// </summary>
public sealed record ReceiveRepairOrderRequest(
    string IntakeSummaryAr,
    Guid CategoryId,
    Guid? ExistingCustomerId = null,
    string? CustomerFullName = null,
    string? CustomerPrimaryPhone = null,
    string? CustomerSecondaryPhone = null,
    string? CustomerAlternativeContactNote = null,
    Guid? ExistingDeviceId = null,
    Guid? BrandId = null,
    Guid? ModelId = null,
    string? UnregisteredModelLabel = null,
    string? SerialNumber = null,
    string? Imei = null,
    string? InternalBarcode = null,
    IReadOnlyDictionary<string, string>? DeviceAttributes = null,
    string? PlaintextPasscode = null,
    string? VisibleConditionNotesAr = null,
    string? AccessoriesReceivedAr = null,
    // خدمة الصيانة — اختياريّة
    Guid? ServiceTypeId = null,
    // المبالغ — عدد صحيح بأصغر وحدة
    long InitialEstimatedAmountMinor = 0,
    // أتعاب التشخيص المتَّفَق عليها
    long AgreedDiagnosticFeeMinor = 0,
    long InitialDepositMinor = 0,
    int? WarrantyDaysOverride = null,
    // الفني الذي سيعمل على الطلب
    Guid? AssignedEmployeeId = null,
    Guid? OriginWarrantyOrderId = null,
    // مفتاح مسوَّدة الجلسة التي اكتمل الحفظُ معها
    string? ConsumeDraftKey = null,
    int? OfflineCatalogRevisionNumber = null,
    string? PreAllocatedOrderNumber = null,
    string SourceChannel = "WEB",
    string InitialDepositPaymentMethod = "CASH",
    string? InitialDepositExternalReference = null,
    Guid? InitialDepositCashBoxId = null,
    // علامات الفحص البصريّ — JSON
    string? VisualInspectionMarksJson = null);
