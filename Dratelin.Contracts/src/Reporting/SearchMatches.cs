/*
 * Four immutable records carry search results by kind (repair orders, customers, devices,
 * inventory items), with ids for follow-up lookups and text for display; being records, they
 * compare by value.
 */
using System;

namespace Dratelin.Contracts.Reporting;

public sealed record SearchRepairMatchDto(
    Guid RepairOrderId,
    string OrderNumber,
    string CustomerName,
    string DeviceDescription,
    string StatusCode,
    string StatusAr,
    Guid BranchId,
    string BranchName,
    DateTimeOffset CreatedAtUtc);

public sealed record SearchCustomerMatchDto(
    Guid CustomerId,
    string FullName,
    string PhoneNumber,
    int RegisteredDevicesCount,
    long OutstandingDebtMinor);

public sealed record SearchDeviceMatchDto(
    Guid DeviceId,
    string SerialOrImei,
    string BrandAndModel,
    string CustomerName,
    Guid CustomerId);

/// <summary>
/// Barcode and PurchaseCostMinor may be null; the quantities are decimal, so they can hold
/// fractions.
/// </summary>
public sealed record SearchInventoryMatchDto(
    Guid ItemId,
    string Sku,
    string? Barcode,
    string NameAr,
    decimal OnHandQuantity,
    decimal AvailableQuantity,
    long SalePriceMinor,
    long? PurchaseCostMinor);
