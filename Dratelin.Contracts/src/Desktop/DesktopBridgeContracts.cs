/*
 * Constants, string error codes and print profile names for a desktop bridge, shared as one
 * contract; every member is a fixed value with no logic.
 */
namespace Dratelin.Contracts.Desktop;

public static class DesktopBridgeProtocolConstants
{
    public const string SchemaVersion = "1.0";
    public const string ChannelName = "dratelin.operations.bridge";
    public const string TrustedVirtualHost = "app.dratelin.local";
    /// <summary>
    /// This is TrustedVirtualHost with an https scheme in front, so changing one means changing the
    /// other to match.
    /// </summary>
    public const string TrustedOrigin = "https://app.dratelin.local";
    public const int MaxEnvelopeBytes = 65536;
}

public static class DesktopBridgeErrorCodes
{
    /// <summary>
    /// The string values are the codes, not the member names, and some differ:
    /// UnsupportedSchemaVersion is BRIDGE_UNSUPPORTED_SCHEMA.
    /// </summary>
    public const string UntrustedOrigin = "BRIDGE_UNTRUSTED_ORIGIN";
    public const string PayloadTooLarge = "BRIDGE_PAYLOAD_TOO_LARGE";
    public const string MalformedEnvelope = "BRIDGE_MALFORMED_ENVELOPE";
    public const string UnsupportedSchemaVersion = "BRIDGE_UNSUPPORTED_SCHEMA";
    public const string InvalidChannel = "BRIDGE_INVALID_CHANNEL";
    public const string InvalidPurpose = "BRIDGE_INVALID_PURPOSE";
    public const string CommandNotAllowed = "BRIDGE_COMMAND_NOT_ALLOWED";
    public const string ForbiddenHostResourceProbe = "BRIDGE_FORBIDDEN_HOST_PROBE";
    public const string StationWriteLocked = "STATION_WRITE_LOCKED";
    public const string LocalStorageWriteFailed = "LOCAL_STORAGE_WRITE_FAILED";
    public const string PrintableOrderNotFound = "PRINT_ORDER_NOT_FOUND";
}

/// <summary>
/// No explicit values are set, so A4 is 0 and BarcodeLabel203Dpi is 4, and reordering shifts them.
/// </summary>
public enum SamplePrintProfile
{
    A4,
    A5,
    Thermal58mm,
    Thermal80mm,
    BarcodeLabel203Dpi
}
