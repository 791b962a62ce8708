using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>Narrow local row for worker identify / PIN.</summary>
public sealed record LocalWorkerInfo(
    Guid UserId,
    string DisplayName,
    string Username,
    string RoleCode,
    IReadOnlyList<string> Permissions,
    string StationPinHash,
    string WorkerCode,
    int FailedAttempts,
    DateTimeOffset? LockoutUntilUtc);

/// <summary>Voucher book line for offline-first sales.</summary>
public sealed record LocalVoucherAllocation(
    string VoucherNumber,
    bool IsExhausted,
    long RemainingQuota);

/// <summary>Client-side POS line before persistence.</summary>
public sealed record LocalPosSaleLineInput(
    Guid PartId,
    string PartCode,
    string PartNameAr,
    decimal Quantity,
    long UnitPriceMinor,
    long TotalPriceMinor,
    string SerialNumber,
    long UnitListPriceMinor = 0L,
    long LineDiscountMinor = 0L,
    long ProratedCartDiscountMinor = 0L,
    long EffectivePriceFloorMinor = 0L,
    bool IsBelowPriceFloor = false);
