/*
 * Immutable positional records carry offline desktop data: a sample-print request and its result,
 * a queued operation with a JSON payload, and a station's diagnostics snapshot.
 */
using System;

namespace Dratelin.Contracts.Desktop;

/// <summary>
/// Format falls back to "Thermal80mm" when a caller omits it.
/// </summary>
public sealed record DesktopSamplePrintRequestContract(Guid TenantId, Guid OrderId, string Format = "Thermal80mm");

public sealed record DesktopSamplePrintResultContract(Guid OrderId, string OrderNumber, string Format, string ContentType, int ByteLength, string Sha256Hex, DateTimeOffset GeneratedAtUtc);

/// <summary>
/// PayloadJson stays a raw string, so this record never parses it.
/// </summary>
public sealed record DesktopQueuedOperationContract(Guid OperationId, Guid TenantId, Guid BranchId, string Kind, string Status, string VoucherNumber, string SummaryAr, DateTimeOffset CreatedAtUtc, string PayloadJson);

/// <summary>
/// Records compare by value across all thirteen fields.
/// </summary>
public sealed record DesktopStationDiagnosticsContract(string HostVersion, string OperatingSystemDescription, string DotNetRuntimeVersion, string WebView2BrowserVersion, string TrustedOrigin, int SchemaVersion, string JournalMode, bool CanExecuteNewWrites, string LockReason, string WriteLockedReasonAr, DateTimeOffset EffectiveCutoffUtc, int SavedOrdersCount, int PendingQueueCount);
