using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Sync;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Desktop.Runtime.Workers;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// The dispatcher's core: what it holds, the single entry point the host hands every web message
/// to, and the small helpers the handler pieces share.
/// </summary>
public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// The only reply the page gets when a handler throws, so no exception text or path leaks out.
    /// </summary>
    private const string DispatchFailedMessageAr = "تعذر تنفيذ أمر الجسر المحلي بأمان.";

    private readonly SqlCipherSpikeWorkspaceStore? _store;
    private readonly SampleDocumentPrintEngine _printEngine;
    private readonly byte[]? _thermalMarkWebpBytes;
    private readonly string _hostVersion;
    private readonly string _webView2BrowserVersion;
    private readonly StationEnrollmentManager? _enrollmentManager;
    private readonly StationSnapshotStore? _snapshotStore;
    private readonly DesktopWorkerSessionManager? _sessionManager;
    private readonly StationLeaseManager? _leaseManager;
    private readonly TrustedTimeTracker? _timeTracker;
    private readonly LocalOperationStore? _localOperationStore;
    private readonly EncryptedAttachmentStagingStore? _attachmentStagingStore;
    private readonly EncryptedLocalStationStore? _stationStore;
    private readonly StationEnrollmentClient? _enrollmentClient;
    private readonly IWindowsPrinterDiscoveryAndSpooler _printerSpooler;
    private readonly BarcodeLabelAndA4PrintService _labelAndA4Service;
    private readonly DesktopBackgroundSyncCoordinator? _syncCoordinator;

    /// <summary>
    /// Handlers read and write the stores and the fields below without locks of their own, so
    /// messages are dispatched one at a time.
    /// </summary>
    private readonly SemaphoreSlim _dispatchGate = new(1, 1);

    /// <summary>
    /// Starts as the default mapping and is replaced by the stored one on the first printer
    /// message, so printing works before any mapping was saved.
    /// </summary>
    private LocalPrinterMappingContract _printerMapping = new();
    private bool _printerMappingLoaded;

    /// <summary>
    /// Reprint counts kept in memory when no station store can count them durably.
    /// </summary>
    private readonly Dictionary<string, int> _documentReprintCounts = new(StringComparer.Ordinal);

    /// <summary>
    /// The host passes null for the enrollment client, the spooler and the label service; they are
    /// built here so station enrollment and every printer job still work. The enrollment client
    /// needs both the enrollment manager and the station store, so it stays null without them.
    /// </summary>
    public DesktopBridgeDispatcher(
        SqlCipherSpikeWorkspaceStore? store,
        SampleDocumentPrintEngine printEngine,
        byte[]? thermalMarkWebpBytes,
        string hostVersion,
        string? webView2BrowserVersion,
        StationEnrollmentManager? enrollmentManager,
        StationSnapshotStore? snapshotStore,
        DesktopWorkerSessionManager? sessionManager,
        StationLeaseManager? leaseManager,
        TrustedTimeTracker? timeTracker,
        LocalOperationStore? localOperationStore,
        EncryptedAttachmentStagingStore? attachmentStagingStore,
        EncryptedLocalStationStore? stationStore,
        StationEnrollmentClient? enrollmentClient,
        IWindowsPrinterDiscoveryAndSpooler? printerSpooler,
        BarcodeLabelAndA4PrintService? labelAndA4Service,
        DesktopBackgroundSyncCoordinator? syncCoordinator)
    {
        _store = store;
        _printEngine = printEngine ?? throw new ArgumentNullException(nameof(printEngine));
        _thermalMarkWebpBytes = thermalMarkWebpBytes;
        _hostVersion = hostVersion ?? string.Empty;
        _webView2BrowserVersion = webView2BrowserVersion ?? string.Empty;
        _enrollmentManager = enrollmentManager;
        _snapshotStore = snapshotStore;
        _sessionManager = sessionManager;
        _leaseManager = leaseManager;
        _timeTracker = timeTracker;
        _localOperationStore = localOperationStore;
        _attachmentStagingStore = attachmentStagingStore;
        _stationStore = stationStore;
        _enrollmentClient = enrollmentClient
            ?? (enrollmentManager is not null && stationStore is not null
                ? new StationEnrollmentClient(enrollmentManager, stationStore, snapshotStore: snapshotStore)
                : null);
        _printerSpooler = printerSpooler ?? new WindowsPrinterDiscoveryAndSpooler();
        _labelAndA4Service = labelAndA4Service ?? new BarcodeLabelAndA4PrintService(_printerSpooler);
        _syncCoordinator = syncCoordinator;
    }

    /// <summary>
    /// Raised with the requested theme name; may fire off the UI thread.
    /// </summary>
    public event Action<string>? ThemeChanged;

    public byte[]? LastGeneratedPrintArtifactBytes { get; private set; }

    public DesktopSamplePrintResultContract? LastGeneratedPrintMetadata { get; private set; }

    public DesktopQualifiedSnapshotPrintResultContract? LastQualifiedSnapshotPrintResult { get; private set; }

    /// <summary>
    /// Checks one web message in a fixed order (sender origin, size, envelope shape, schema,
    /// channel, body origin, allowed name and purpose, probe tokens, worker authorization) and only
    /// then dispatches it. Every outcome carries a reply envelope, so the page always gets an
    /// answer it can match by correlation id.
    /// </summary>
    public async Task<BridgeDispatchOutcome> HandleIncomingMessageAsync(string webMessageJson, string senderOrigin, CancellationToken ct = default)
    {
        if (!IsTrustedOrigin(senderOrigin))
        {
            return Refuse(null, null, DesktopBridgeErrorCodes.UntrustedOrigin, "مصدر الرسالة غير موثوق؛ تم رفض أمر الجسر.");
        }

        if (webMessageJson is null || Encoding.UTF8.GetByteCount(webMessageJson) > DesktopBridgeProtocolConstants.MaxEnvelopeBytes)
        {
            return Refuse(null, null, DesktopBridgeErrorCodes.PayloadTooLarge, "حجم رسالة الجسر يتجاوز الحد المسموح به.");
        }

        JsonDocument? document = TryParseEnvelopeDocument(webMessageJson);
        if (document is null)
        {
            return Refuse(null, null, DesktopBridgeErrorCodes.MalformedEnvelope, "صيغة رسالة الجسر غير صالحة.");
        }

        using (document)
        {
            var root = document.RootElement;
            var schemaVersion = GetOptionalString(root, "schemaVersion");
            var channel = GetOptionalString(root, "channel");
            var purpose = GetOptionalString(root, "purpose");
            var bodyOrigin = GetOptionalString(root, "origin");
            var correlationId = GetOptionalString(root, "correlationId");
            var messageName = GetOptionalString(root, "messageName");
            var hasPayload = root.TryGetProperty("payload", out var payload);
            if (schemaVersion is null || channel is null || purpose is null || bodyOrigin is null || correlationId is null || messageName is null
                || (hasPayload && payload.ValueKind != JsonValueKind.Object))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.MalformedEnvelope, "صيغة رسالة الجسر غير صالحة.");
            }

            if (!string.Equals(schemaVersion, DesktopBridgeProtocolConstants.SchemaVersion, StringComparison.Ordinal))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.UnsupportedSchemaVersion, "إصدار مخطط رسالة الجسر غير مدعوم.");
            }

            if (!string.Equals(channel, DesktopBridgeProtocolConstants.ChannelName, StringComparison.Ordinal))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.InvalidChannel, "قناة رسالة الجسر غير صحيحة.");
            }

            if (!IsTrustedOrigin(bodyOrigin))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.UntrustedOrigin, "مصدر الرسالة غير موثوق؛ تم رفض أمر الجسر.");
            }

            if (!AllowedMessagePurposes.TryGetValue(messageName, out var allowedPurpose))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.CommandNotAllowed, "أمر الجسر غير معروف أو غير مدعوم.");
            }

            if (!string.Equals(purpose, allowedPurpose, StringComparison.Ordinal))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.InvalidPurpose, "غرض رسالة الجسر لا يطابق الأمر المطلوب.");
            }

            if (!hasPayload)
            {
                payload = EmptyPayload;
            }

            if (ContainsForbiddenProbeToken(payload))
            {
                return Refuse(correlationId, messageName, DesktopBridgeErrorCodes.ForbiddenHostResourceProbe, "تم رفض محاولة الوصول إلى موارد المضيف المحلية.");
            }

            var authorization = DesktopBridgeAuthorizationPolicy.Authorize(messageName, payload,
                _sessionManager,
                _stationStore is not null || _sessionManager is not null || _store is null,
                _enrollmentManager?.IsEnrolled ?? false);
            if (!authorization.Allowed)
            {
                return Refuse(correlationId, messageName, authorization.ErrorCode ?? DesktopBridgeAuthorizationPolicy.ForbiddenPermissionErrorCode, authorization.MessageAr);
            }

            object? result;
            await _dispatchGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                result = await DispatchStationAndPrintOperationsAsync(messageName, payload, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new BridgeDispatchOutcome(false, null, SerializeReply(correlationId, messageName, "error", false, null, DispatchFailedMessageAr, null));
            }
            finally
            {
                _dispatchGate.Release();
            }

            return new BridgeDispatchOutcome(true, null, SerializeReply(correlationId, messageName, "ok", true, null, null, result));
        }
    }

    private static readonly JsonElement EmptyPayload = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// WebView2 hands over a JSON string when the page posts a string, so a string root is parsed
    /// once more. Anything that is not an object at the end is not an envelope.
    /// </summary>
    private static JsonDocument? TryParseEnvelopeDocument(string webMessageJson)
    {
        try
        {
            var document = JsonDocument.Parse(webMessageJson);
            if (document.RootElement.ValueKind == JsonValueKind.String)
            {
                var inner = document.RootElement.GetString() ?? string.Empty;
                document.Dispose();
                document = JsonDocument.Parse(inner);
            }

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                return null;
            }

            return document;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// WebView2 gives the sender as the page URL, so only its scheme, host and port are compared
    /// with the trusted origin.
    /// </summary>
    private static bool IsTrustedOrigin(string? origin)
    {
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && string.Equals(uri.GetLeftPart(UriPartial.Authority), DesktopBridgeProtocolConstants.TrustedOrigin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks every string value and property name in the payload, at any depth, for the tokens of
    /// host file, key and database probes.
    /// </summary>
    private static bool ContainsForbiddenProbeToken(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return ContainsForbiddenProbeToken(element.GetString());
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    if (ContainsForbiddenProbeToken(property.Name) || ContainsForbiddenProbeToken(property.Value))
                    {
                        return true;
                    }
                }

                return false;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    if (ContainsForbiddenProbeToken(item))
                    {
                        return true;
                    }
                }

                return false;
            default:
                return false;
        }
    }

    private static bool ContainsForbiddenProbeToken(string? text)
    {
        return !string.IsNullOrEmpty(text)
            && ForbiddenHostProbeTokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    private static BridgeDispatchOutcome Refuse(string? correlationId, string? messageName, string errorCode, string? messageAr)
    {
        return new BridgeDispatchOutcome(false, errorCode, SerializeReply(correlationId, messageName, "rejected", false, errorCode, messageAr, null));
    }

    private static string SerializeReply(string? correlationId, string? messageName, string status, bool accepted, string? errorCode, string? messageAr, object? payload)
    {
        return JsonSerializer.Serialize(
            new BridgeReplyEnvelope(DesktopBridgeProtocolConstants.ChannelName, correlationId, messageName, status, accepted, errorCode, messageAr, payload),
            JsonOptions);
    }

    /// <summary>
    /// Shaped like the host's fixed error reply, plus the correlation id and message name so the
    /// page can match it; members without a value are left out.
    /// </summary>
    private sealed record BridgeReplyEnvelope(
        string Channel,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CorrelationId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MessageName,
        string Status,
        bool Accepted,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ErrorCode,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MessageAr,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Payload);

    /// <summary>
    /// A missing, non-string or unparsable value reads as null, so handlers fall back to their
    /// defaults instead of failing.
    /// </summary>
    private static Guid? TryParseGuidProperty(JsonElement payload, string propertyName)
    {
        return GetOptionalString(payload, propertyName) is { } raw && Guid.TryParse(raw, out var parsed)
            ? parsed
            : null;
    }

    private static string? GetOptionalString(JsonElement payload, string propertyName)
    {
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Without a lease manager nothing is restricted. With one, any single action allowed by the
    /// lease status and the active lease's action list is enough.
    /// </summary>
    private bool CanPerformAnyLeaseAction(DateTimeOffset now, params string[] actions)
    {
        if (_leaseManager is null)
        {
            return true;
        }

        var status = _leaseManager.EvaluateStatus(now);
        var allowedActions = _leaseManager.ActiveLease?.AllowedActions;
        return actions.Any(action => LeaseAndQuotaRules.CanPerformAction(status, action, allowedActions));
    }

    /// <summary>
    /// An override flag counts whether it sits at the payload's top level or inside its "input".
    /// </summary>
    private static bool HasRequestedPriceOverride(JsonElement payload, JsonElement input)
    {
        return IsPriceFloorOverrideRequested(payload) || IsPriceFloorOverrideRequested(input);
    }

    /// <summary>
    /// The older workspace store's shell state, with its pending queue alongside, in the same
    /// camelCase form as every other reply.
    /// </summary>
    private static object BuildHydratedShellPayload(WorkspaceShellStateContract shellState, IReadOnlyList<DesktopQueuedOperationContract> pendingQueue)
    {
        var shell = JsonSerializer.SerializeToNode(shellState, JsonOptions)!.AsObject();
        shell["pendingQueue"] = JsonSerializer.SerializeToNode(pendingQueue, JsonOptions);
        return shell;
    }
}
