/*
 * Answers the desktop bridge's station, worker-session and printing messages by switching on the
 * message name and returning a contract record or an anonymous object that carries Status,
 * EntityId and an Arabic MessageAr. Each branch reads from _store when it is present, falls back
 * to _stationStore or _snapshotStore, and otherwise returns fixed defaults, so every case still
 * produces a reply when those dependencies are null. Lease, time, theme and voucher messages are
 * passed on to DispatchWorkspaceAndHybridOperationsAsync, and unmatched names go to
 * DispatchFieldOperationsAsync. Both print paths render through _printEngine and keep the latest
 * bytes and result in the LastGenerated… properties. They write an audit record only when _store
 * exists.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// Translates JavaScript bridge messages into domain facade calls.
/// </summary>
public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// Returns the reply object for one bridge message, which the caller serializes. Message names
    /// are matched exactly and are case-sensitive.
    /// </summary>
    private async Task<object> DispatchStationAndPrintOperationsAsync(string messageName, JsonElement payload, CancellationToken ct)
    {
        switch (messageName)
        {
            case "station.status":
            case "station.diagnostics":
            {
                // Without a _store there is no write decision to evaluate, so a permissive one is
                // built instead. It allows new writes, has no lock reason, and sets a cutoff 24
                // hours after the current UTC time.
                var decision = _store != null
                    ? await _store.EvaluateWriteDecisionAsync(ct).ConfigureAwait(false)
                    : new StationWriteDecision(true, true, StationWriteLockReason.None, DateTimeOffset.UtcNow.AddHours(24d), DateTimeOffset.UtcNow, "المحطة تعمل بصورة طبيعية.");

                int orderCount;
                int queueCount;
                int schemaVersion;
                string journalMode;
                if (_store != null)
                {
                    (orderCount, queueCount, schemaVersion, journalMode) = await _store.GetCountsAndMetaAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    // This fallback can only report the pending queue count from _stationStore, or
                    // 0 when that store is absent too. The journal mode, schema version and order
                    // count are fixed values.
                    var pendingCount = _stationStore != null
                        ? await _stationStore.GetQueueCountAsync(ct).ConfigureAwait(false)
                        : 0;
                    journalMode = "wal";
                    schemaVersion = 1;
                    queueCount = pendingCount;
                    orderCount = 0;
                }

                // The decision's lock reason goes out as its enum name string, so the bridge
                // consumer sees names rather than numeric values.
                return new DesktopStationDiagnosticsContract(
                    _hostVersion,
                    RuntimeInformation.OSDescription,
                    RuntimeInformation.FrameworkDescription,
                    _webView2BrowserVersion,
                    "https://app.dratelin.local",
                    schemaVersion,
                    journalMode,
                    decision.CanExecuteNewWrites,
                    decision.LockReason.ToString(),
                    decision.UserMessageAr,
                    decision.EffectiveCutoffUtc,
                    orderCount,
                    queueCount);
            }

            case "station.sessionStatus":
            {
                int queueCount;
                if (_store != null)
                {
                    // Only the second tuple element, the queue count, is used here, following the
                    // same order as the deconstruction in the diagnostics case.
                    var counts = await _store.GetCountsAndMetaAsync(ct).ConfigureAwait(false);
                    queueCount = counts.Item2;
                }
                else
                {
                    queueCount = _stationStore != null
                        ? await _stationStore.GetQueueCountAsync(ct).ConfigureAwait(false)
                        : 0;
                }

                // When there is no enrollment manager or no stored enrollment, every enrollment
                // field in the reply becomes null, and IsEnrolled falls back to false.
                StationEnrollmentCredentials? enrollment = _enrollmentManager?.LoadEnrollment();
                LocalSnapshotMetaRecord? snapshotMeta = _snapshotStore != null
                    ? await _snapshotStore.GetSnapshotMetadataAsync(ct).ConfigureAwait(false)
                    : null;
                // The && short-circuits, so the readiness check is never called when there is no
                // snapshot store, and the value is then false.
                var snapshotReady = _snapshotStore != null
                    && await _snapshotStore.IsReadyForOfflineUseAsync(ct).ConfigureAwait(false);

                return new DesktopStationSessionStatusContract(
                    _enrollmentManager?.IsEnrolled ?? false,
                    enrollment?.StationId,
                    enrollment?.TenantId,
                    enrollment?.BranchId,
                    enrollment?.StationCode,
                    enrollment?.StationEpoch,
                    snapshotReady,
                    snapshotMeta?.SnapshotVersion,
                    snapshotMeta?.GeneratedAtUtc,
                    1073741824L,
                    queueCount);
            }

            case "worker.login":
            {
                // A missing username or PIN becomes an empty string instead of null. The PIN is
                // looked up under "pin" first and then under "stationPin".
                var username = GetOptionalString(payload, "username") ?? string.Empty;
                var pin = GetOptionalString(payload, "pin") ?? GetOptionalString(payload, "stationPin") ?? string.Empty;
                if (_sessionManager == null)
                {
                    return new DesktopWorkerSessionContract(false, null, null, null, null, Array.Empty<string>());
                }

                // The login call's own return value is ignored. The reply is whatever
                // ActiveSession holds afterwards, or an inactive session contract with an empty
                // permission array when it is null.
                await _sessionManager.LoginWorkerAsync(username, pin, ct).ConfigureAwait(false);
                return _sessionManager.ActiveSession
                    ?? new DesktopWorkerSessionContract(false, null, null, null, null, Array.Empty<string>());
            }

            case "worker.switch":
            {
                var targetUsername = GetOptionalString(payload, "targetUsername") ?? string.Empty;
                // The switch PIN is read from "targetPin" first and falls back to the plain "pin"
                // property.
                var targetPin = GetOptionalString(payload, "targetPin") ?? GetOptionalString(payload, "pin") ?? string.Empty;
                if (_sessionManager == null)
                {
                    return new DesktopWorkerSwitchResultContract(false, "مدير الجلسات غير متوفر.", null, 0);
                }

                return await _sessionManager.SwitchWorkerAsync(targetUsername, targetPin, ct).ConfigureAwait(false);
            }

            case "worker.current":
                return _sessionManager?.ActiveSession
                    ?? new DesktopWorkerSessionContract(false, null, null, null, null, Array.Empty<string>());

            case "worker.list":
            {
                // The station store takes priority over the snapshot store. Only the station-store
                // listing includes the worker code, failed attempts and lockout time.
                if (_stationStore != null)
                {
                    var workers = await _stationStore.ListActiveWorkersAsync(ct).ConfigureAwait(false);
                    return workers.Select(w => new
                    {
                        w.UserId,
                        w.DisplayName,
                        w.Username,
                        w.RoleCode,
                        w.Permissions,
                        w.WorkerCode,
                        HasStationPin = !string.IsNullOrWhiteSpace(w.StationPinHash),
                        w.FailedAttempts,
                        w.LockoutUntilUtc
                    }).ToArray();
                }

                if (_snapshotStore != null)
                {
                    var workers = await _snapshotStore.ListAuthorizedWorkersAsync(ct).ConfigureAwait(false);
                    return workers.Select(w => new
                    {
                        w.UserId,
                        w.DisplayName,
                        w.Username,
                        w.RoleCode,
                        w.Permissions,
                        HasStationPin = !string.IsNullOrWhiteSpace(w.StationPinHash)
                    }).ToArray();
                }

                // With neither store present the reply is an empty array, not an error.
                return Array.Empty<object>();
            }

            case "lease.status":
            case "lease.apply":
            case "time.check":
            case "theme.sync":
            case "voucher.reprint":
            case "voucher.allocate":
                return await DispatchWorkspaceAndHybridOperationsAsync(messageName, payload, ct).ConfigureAwait(false);

            case "document.printSample":
            {
                var orderId = TryParseGuidProperty(payload, "orderId");
                var format = GetOptionalString(payload, "format") ?? "Thermal80mm";
                // A missing, unparseable or all-zero order id is rejected before any store is
                // queried.
                if (!orderId.HasValue || orderId.Value == Guid.Empty)
                {
                    return new
                    {
                        Status = "rejected",
                        EntityId = Guid.Empty.ToString("D"),
                        MessageAr = "يرجى تحديد طلب محفوظ ومعتمد قبل طلب الطباعة."
                    };
                }

                // The _store path asks directly for the committed order snapshot. The
                // _stationStore path searches only the rows returned by a listing call capped at
                // 100, so an order outside that result is treated as not found.
                WorkspaceOrderRowContract? order = _store != null
                    ? await _store.GetCommittedOrderSnapshotAsync(orderId.Value, ct).ConfigureAwait(false)
                    : _stationStore != null
                        ? (await _stationStore.ListLocalRepairOrdersAsync(null, 100, ct).ConfigureAwait(false)).FirstOrDefault(o => o.OrderId == orderId.Value)
                        : null;
                if (order is null)
                {
                    return new
                    {
                        Status = "rejected",
                        EntityId = orderId.Value.ToString("D"),
                        MessageAr = "لا يمكن طباعة إيصال لطلب غير محفوظ في سجل المحطة."
                    };
                }

                BranchProfileDto? branchProfile = _stationStore != null
                    ? await _stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false)
                    : null;

                var branchName = branchProfile?.DisplayName;
                // When there is no branch profile display name, the order's BranchId is compared
                // with the secondary branch id from the options. A match selects the secondary
                // name, any other value selects the primary name, and the literal default is used
                // when _store is absent.
                if (branchName == null)
                {
                    branchName = _store != null && order.BranchId == _store.Options.SecondaryBranchId
                        ? _store.Options.SecondaryBranchName
                        : _store?.Options.PrimaryBranchName ?? "الفرع الرئيسي";
                }

                // The minor-unit scale is taken from the branch profile if one was loaded.
                // Otherwise it comes from the store options, and otherwise it is 2.
                var minorUnitScale = branchProfile != null
                    ? branchProfile.MinorUnitScale
                    : _store?.Options.MinorUnitScale ?? 2;

                // Each receipt field prefers the branch profile, then _store options, then a
                // literal default. The format string from the payload, "Thermal80mm" when absent,
                // is converted to a profile by ParseProfileOrDefault.
                var rendered = _printEngine.RenderCommittedOrder(
                    new SampleReceiptDocumentInput(
                        order,
                        _store?.Options.CenterName ?? "مركز النخيل",
                        branchName,
                        branchProfile?.CurrencyCode ?? _store?.Options.CurrencyCode ?? "EGP",
                        minorUnitScale,
                        branchProfile?.TimeZoneId ?? _store?.Options.TimeZoneId ?? "Africa/Cairo",
                        _thermalMarkWebpBytes),
                    SampleDocumentPrintEngine.ParseProfileOrDefault(format));

                if (_store != null)
                {
                    // The audit is written before the last-artifact properties are updated, so an
                    // exception thrown here leaves the previous artifact in place.
                    await _store.RecordSamplePrintAuditAsync(rendered.Metadata, ct).ConfigureAwait(false);
                }

                // These properties keep only the most recent rendering, and each successful sample
                // print overwrites them.
                LastGeneratedPrintArtifactBytes = rendered.RawBytes;
                LastGeneratedPrintMetadata = rendered.Metadata;
                return new
                {
                    Status = "committed",
                    EntityId = order.OrderId.ToString("D"),
                    MessageAr = $"تم تجهيز نموذج طباعة الإيصال المعتمد رقم {order.OrderNumber} ({rendered.Metadata.Format}).",
                    Result = rendered.Metadata
                };
            }

            case "document.printSnapshot":
            {
                // The request may be nested under an "input" object. When "input" is missing or is
                // not an object, the whole payload is deserialized as the request.
                var requestJson = payload.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Object
                    ? input.GetRawText()
                    : payload.GetRawText();
                // Deserialize returns null for a JSON null literal, which is rejected below.
                // Malformed JSON throws instead of reaching that check.
                var request = JsonSerializer.Deserialize<DesktopQualifiedSnapshotPrintRequestContract>(requestJson, JsonOptions);
                if (request is null)
                {
                    return new
                    {
                        Status = "rejected",
                        EntityId = Guid.Empty.ToString("D"),
                        MessageAr = "بيانات طلب الطباعة المرسلة غير مكتملة."
                    };
                }

                var canWrite = true;
                if (_store != null)
                {
                    canWrite = (await _store.EvaluateWriteDecisionAsync(ct).ConfigureAwait(false)).CanExecuteNewWrites;
                }

                // The lease only counts as valid when the request says it is and the store's write
                // decision also allows new writes. Without a _store, the request's flag alone
                // decides.
                var leaseValid = request.IsOfflineLeaseValid & canWrite;
                // The sync state is compared case-insensitively against two spellings. Documents
                // in any other state skip the lease check entirely.
                if (string.Equals(request.SyncStateCode, "PENDING_LOCAL", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(request.SyncStateCode, "PendingLocal", StringComparison.OrdinalIgnoreCase))
                {
                    // Whether or not the request is a reprint, a pending local document is refused
                    // whenever leaseValid is false.
                    if ((request.IsReprint && !leaseValid) || !leaseValid)
                    {
                        return new
                        {
                            Status = "forbidden",
                            EntityId = (request.SnapshotId ?? Guid.Empty).ToString("D"),
                            MessageAr = "انتهت صلاحية العمل دون اتصال؛ لا يمكن طباعة أو إعادة طباعة مستند محلي غير مؤكد قبل استعادة الاتصال والمزامنة."
                        };
                    }
                }

                var (result, artifactBytes) = _printEngine.RenderQualifiedSnapshot(request);
                // The artifact and result are stored even when printing failed, so they always
                // reflect the latest attempt.
                LastGeneratedPrintArtifactBytes = artifactBytes;
                LastQualifiedSnapshotPrintResult = result;

                if (result.PrintedSuccessfully && _store != null)
                {
                    // The audit record uses the document number as its label, or the document kind
                    // when the number is blank. It carries an uppercase hex SHA-256 of the
                    // artifact bytes and is written only after a successful print.
                    await _store.RecordSamplePrintAuditAsync(
                        new DesktopSamplePrintResultContract(
                            request.SnapshotId ?? Guid.Empty,
                            string.IsNullOrWhiteSpace(request.DocumentNumber) ? request.DocumentKind : request.DocumentNumber,
                            result.EffectiveProfile,
                            result.ContentType,
                            result.ByteLength,
                            Convert.ToHexString(SHA256.HashData(artifactBytes)),
                            result.ExecutedAtUtc),
                        ct).ConfigureAwait(false);
                }

                string message;
                if (!result.PrintedSuccessfully)
                {
                    message = result.FaultMessageAr ?? "تعذّر تسليم أمر الطباعة إلى الطابعة المحلية.";
                }
                else
                {
                    // After a successful print, the fallback reason replaces the default message
                    // only when a fallback was applied and its text is not blank.
                    message = result.FallbackApplied && !string.IsNullOrWhiteSpace(result.FallbackReasonAr)
                        ? result.FallbackReasonAr
                        : $"تم تجهيز المستند {request.DocumentNumber} للطباعة ({result.EffectiveProfile}).";
                }

                // Status is "committed" only when printing succeeded, otherwise "rejected". A
                // missing SnapshotId is reported as the all-zero GUID.
                return new
                {
                    Status = result.PrintedSuccessfully ? "committed" : "rejected",
                    EntityId = (request.SnapshotId ?? Guid.Empty).ToString("D"),
                    MessageAr = message,
                    Result = result
                };
            }

            default:
                // Any message name not matched above is handed to the field-operations dispatcher,
                // which produces the reply.
                return await DispatchFieldOperationsAsync(messageName, payload, ct).ConfigureAwait(false);
        }
    }
}
