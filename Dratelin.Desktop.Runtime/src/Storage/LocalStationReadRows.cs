namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// A customer as the station knows one: a name and phone pair seen on local repair orders or POS
/// sales. The station keeps no customer ids, so the pair is the identity.
/// </summary>
public sealed record LocalCustomerRow(
    string DisplayName,
    string Phone,
    Guid BranchId,
    int RepairOrderCount,
    int SaleCount,
    DateTimeOffset FirstSeenAtUtc,
    DateTimeOffset LastSeenAtUtc);

/// <summary>
/// A device as the station knows one: brand, model and serial seen on the local repair orders of
/// one customer.
/// </summary>
public sealed record LocalDeviceRow(
    string DeviceBrand,
    string DeviceModel,
    string? SerialOrImei,
    string CustomerName,
    string CustomerPhone,
    Guid BranchId,
    int RepairOrderCount,
    DateTimeOffset FirstSeenAtUtc,
    DateTimeOffset LastSeenAtUtc);

/// <summary>
/// One cash receipt recorded on the station and not yet confirmed by the cloud.
/// </summary>
public sealed record LocalCashReceiptRow(
    Guid ReceiptId,
    string ReceiptNumber,
    Guid TenantId,
    Guid BranchId,
    Guid WorkerId,
    string SourceType,
    Guid SourceId,
    long AmountMinor,
    string PaymentMethod,
    DateTimeOffset CreatedAtUtc);
