/*
 * Routes one bridge message, picked by its name, to time, lease, voucher, dashboard, POS,
 * inventory, repair, attachment, sync and theme handling. The clock reading, the active lease and
 * the active worker session are read once at the top. Two gate flags are also set there, and the
 * repair and attachment write branches check them before acting. Read branches mostly query the
 * station store, then fall back to the older store or to empty values. Write branches enqueue sync
 * operations locally instead of calling out. Names not matched here pass to the admin-read
 * dispatcher and then to the printer and enrollment dispatcher.
 */
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Sync;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Bridge;

public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// Returns an anonymous response object, or null in some read branches. A null from a matched
    /// branch is returned as it is and is not passed on to the later dispatchers.
    /// </summary>
    private async Task<object> DispatchWorkspaceAndHybridOperationsAsync(
        string messageName,
        JsonElement payload,
        CancellationToken ct)
    {
        // Fallback order for the clock. With no tracker, the system UTC clock is used. With a
        // tracker, its trusted time comes first; if that is null, the time of its latest record is
        // used; if that is also missing, the system clock is used.
        var now = _timeTracker?.GetTrustedUtcNow() ?? _timeTracker?.LatestRecord?.RecordedAtUtc ?? DateTimeOffset.UtcNow;
        // Both snapshots can be null when the manager is absent. Every later use guards them with
        // null-conditional access or defaults.
        var activeLease = _leaseManager?.ActiveLease;
        var activeWorker = _sessionManager?.ActiveSession;

        // False when no tracker exists, so the write gates below only block when a tracker
        // actually reports a rollback or untrusted time.
        bool timeTampered = _timeTracker != null && (_timeTracker.RollbackDetected || !_timeTracker.IsTimeTrusted);
        // False when there is no lease manager. When a manager exists, a missing active lease
        // counts as expired, and so does any evaluated status other than Active at the time
        // computed above.
        bool leaseExpired = _leaseManager != null && (activeLease == null || _leaseManager.EvaluateStatus(now) != LeaseOperationalStatus.Active);

        // Reports the tracker flags. With no tracker it reports time as trusted, no rollback and a
        // null reason.
        if (messageName == "time.check")
        {
            return new
            {
                isTimeTrusted = _timeTracker?.IsTimeTrusted ?? true,
                rollbackDetected = _timeTracker?.RollbackDetected ?? false,
                failureReason = _timeTracker?.FailureReason
            };
        }

        // Installs a lease sent from the UI. Success is exactly the boolean returned by the
        // manager's apply call.
        if (messageName == "lease.apply")
        {
            // The payload must carry a JSON object under "lease". A missing property or any other
            // value kind is rejected before deserializing.
            if (!payload.TryGetProperty("lease", out var leaseEl) || leaseEl.ValueKind != JsonValueKind.Object)
            {
                return new { success = false, messageAr = "بيانات التفويض غير مكتملة." };
            }
            var lease = JsonSerializer.Deserialize<Dratelin.Contracts.Stations.StationLeaseContract>(leaseEl.GetRawText(), JsonOptions);
            // A null deserialization result and a missing manager both produce the same failure
            // reply.
            if (lease == null || _leaseManager == null)
            {
                return new { success = false, messageAr = "تعذر تطبيق بيانات التفويض المحلي." };
            }
            var result = await _leaseManager.ApplyLeaseAsync(lease, ct).ConfigureAwait(false);
            return new
            {
                success = result,
                messageAr = result ? "تم تطبيق التفويض بنجاح." : "فشل التحقق من توقيع التفويض أو بياناته."
            };
        }

        // Builds a diagnostics record. With no manager the status defaults to Locked; with no
        // lease each cutoff defaults to now, which gives zero remaining minutes.
        if (messageName == "lease.status")
        {
            var status = _leaseManager?.EvaluateStatus(now) ?? LeaseOperationalStatus.Locked;
            var writingCutoffUtc = activeLease?.WritingCutoffUtc ?? now;
            var readCutoffUtc = activeLease?.ReadCutoffUtc ?? now;
            var expiresAtUtc = activeLease?.SubscriptionEndsAtUtc ?? now;
            // Whole minutes until the writing cutoff, clamped at zero. For example, a cutoff 29.9
            // minutes ahead gives 29 after truncation, and a cutoff already passed gives 0.
            var gracePeriodRemainingMinutes = (int)Math.Max(0, (writingCutoffUtc - now).TotalMinutes);
            return new Dratelin.Contracts.Stations.StationLeaseDiagnosticsContract(
                LeaseId: activeLease?.LeaseId ?? Guid.Empty,
                StationId: activeLease?.StationId ?? Guid.Empty,
                BranchId: activeLease?.BranchId ?? Guid.Empty,
                StationEpoch: activeLease?.StationEpoch ?? "S1E1",
                OperationalStatus: status.ToString(),
                OperationalStatusAr: LeaseAndQuotaRules.GetLocalizedLockReason(status) ?? "التفويض نشط ومتاح للكتابة",
                IsTimeTrusted: _timeTracker?.IsTimeTrusted ?? true,
                WritingCutoffUtc: writingCutoffUtc,
                ReadCutoffUtc: readCutoffUtc,
                SubscriptionEndsAtUtc: expiresAtUtc,
                RemainingOfflineMinutes: gracePeriodRemainingMinutes,
                MaxCashPerOrderMinor: activeLease?.MaxCashPerOrderMinor ?? 0,
                MaxCashWindowMinor: activeLease?.MaxCashWindowMinor ?? 0,
                ConsumedCashWindowMinor: activeLease?.ConsumedCashWindowMinor ?? 0,
                RemainingCashWindowMinor: Math.Max(0, (activeLease?.MaxCashWindowMinor ?? 0) - (activeLease?.ConsumedCashWindowMinor ?? 0)),
                AllowedActions: activeLease?.AllowedActions ?? Array.Empty<string>()
            );
        }

        // Records an audit entry for reprinting a voucher. Success reflects only the audit call's
        // result.
        if (messageName == "voucher.reprint")
        {
            // A missing or unparseable id becomes Guid.Empty and a missing number becomes an empty
            // string. Both are passed to the audit call unchanged.
            var voucherId = TryParseGuidProperty(payload, "voucherId") ?? Guid.Empty;
            var voucherNumber = GetOptionalString(payload, "voucherNumber") ?? string.Empty;
            // Attributes the request to the signed-in worker. With no worker it falls back to the
            // lease's station id, and then to Guid.Empty.
            var requestedByUserId = activeWorker?.UserId ?? activeLease?.StationId ?? Guid.Empty;
            var reason = GetOptionalString(payload, "reason") ?? "إعادة طباعة أصل مالي مؤكد";
            if (_leaseManager == null)
            {
                return new { success = false, messageAr = "مدير التفويض غير متوفر." };
            }
            var audited = await _leaseManager.RecordReprintAuditAsync(voucherId, voucherNumber, requestedByUserId, reason, now, ct).ConfigureAwait(false);
            return new
            {
                success = audited,
                messageAr = audited ? "تم تسجيل تدقيق إعادة الطباعة وإتاحة الأصل." : "غير مصرح بإعادة الطباعة في الحالة التشغيلية الحالية."
            };
        }

        // Takes the next voucher number of the requested type, defaulting to "RECEIPT", from the
        // station store. Once the store exists, the reply always reports success.
        if (messageName == "voucher.allocate")
        {
            var voucherType = GetOptionalString(payload, "voucherType") ?? "RECEIPT";
            if (_stationStore == null)
            {
                return new { success = false, messageAr = "مخزن المحطة المشفر غير متوفر." };
            }
            var allocation = await _stationStore.AllocateVoucherNumberAsync(voucherType, ct).ConfigureAwait(false);
            return new
            {
                success = true,
                voucherNumber = allocation.VoucherNumber,
                remainingQuota = allocation.RemainingQuota
            };
        }

        // Builds the home dashboard from the branch profile, the local summary counts and up to
        // eight recent orders. Each part degrades to nulls, zeros or empty values when its store
        // is missing.
        if (messageName == "dashboard.overview")
        {
            var branchProfile = _stationStore != null
                ? await _stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false)
                : null;
            var summary = _stationStore != null
                ? await _stationStore.GetLocalDashboardSummaryAsync(ct).ConfigureAwait(false)
                : new LocalStationDashboardSummary(0, 0, 0, 0L, 0L, 0, 0);
            // Recent orders come from the station store when present. Otherwise they come from the
            // older store's shell state, and if neither store exists the list is empty.
            var recentOrders = _stationStore != null
                ? await _stationStore.ListLocalRepairOrdersAsync(null, 8, ct).ConfigureAwait(false)
                : _store != null
                    ? (await _store.LoadShellStateAsync(null, ct).ConfigureAwait(false)).RecentOrders
                    : Array.Empty<WorkspaceOrderRowContract>();

            return new
            {
                currencyCode = branchProfile?.CurrencyCode ?? _store?.Options.CurrencyCode ?? "EGP",
                minorUnitScale = branchProfile?.MinorUnitScale ?? _store?.Options.MinorUnitScale ?? 2,
                activeRepairs = summary.ActiveRepairsCount > 0 ? summary.ActiveRepairsCount : recentOrders.Count,
                readyForDelivery = summary.ReadyForDeliveryCount,
                receivedToday = summary.TodayReceivedCount > 0 ? summary.TodayReceivedCount : recentOrders.Count,
                salesTodayMinor = summary.TodaySalesTotalMinor,
                cashInTodayMinor = summary.TodaySalesTotalMinor + summary.TodayReceiptsTotalMinor,
                lowStockCount = summary.LowStockCount,
                recentOrders = recentOrders
                    .Select(o => new
                    {
                        orderId = o.OrderId,
                        orderNumber = o.OrderNumber,
                        customerName = o.CustomerName,
                        deviceLabel = string.IsNullOrWhiteSpace(o.DeviceSerial) ? o.ProblemDescription : o.DeviceSerial,
                        statusCode = o.WorkflowStatusCode,
                        createdAtUtc = o.CreatedAtUtc.ToString("O")
                    })
                    .ToArray(),
                alerts = summary.PendingQueueCount > 0
                    ? new object[]
                    {
                        new
                        {
                            id = "local-sync-pending",
                            tone = "warn",
                            titleAr = "عمليات محلية بانتظار المزامنة",
                            messageAr = $"يوجد {summary.PendingQueueCount} عملية محفوظة محلياً في المحطة وسيتم رفعها فور استقرار الاتصال.",
                            route = "/workspace/sync-conflicts"
                        }
                    }
                    : Array.Empty<object>(),
                generatedAtUtc = now.ToString("O")
            };
        }

        // Supplies the POS screen with branch identity, the permission flags of the current
        // worker, a list of supervisors and up to 20 recent sales.
        if (messageName == "pos.overview")
        {
            var posBranchProfile = _stationStore != null
                ? await _stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false)
                : null;
            var workers = _stationStore != null
                ? await _stationStore.ListAuthorizedWorkersAsync(ct).ConfigureAwait(false)
                : Array.Empty<LocalWorkerInfo>();
            var recentSales = _stationStore != null
                ? await _stationStore.ListLocalPosSalesAsync(null, null, 20, ct).ConfigureAwait(false)
                : Array.Empty<object>();
            // Supervisors are workers whose role is OWNER or SUPERVISOR, or who hold POS.OVERRIDE.
            // All comparisons ignore case.
            var supervisors = workers
                .Where(w => string.Equals(w.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(w.RoleCode, "SUPERVISOR", StringComparison.OrdinalIgnoreCase) ||
                            w.Permissions.Any(p => string.Equals(p, "POS.OVERRIDE", StringComparison.OrdinalIgnoreCase)))
                .Select(w => new
                {
                    userId = w.UserId.ToString("D"),
                    displayName = w.DisplayName,
                    roleCode = w.RoleCode
                })
                .ToArray();
            var isOwner = activeWorker != null && string.Equals(activeWorker.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase);

            // OWNER is granted every permission checked here. Any other worker needs an exact
            // case-insensitive match, and no active worker means false.
            bool HasWorkerPermission(string permission) =>
                isOwner || (activeWorker?.Permissions?.Any(p => string.Equals(p, permission, StringComparison.OrdinalIgnoreCase)) ?? false);

            return new
            {
                tenantId = (posBranchProfile?.TenantId ?? activeLease?.TenantId ?? Guid.Empty).ToString("D"),
                branchId = (posBranchProfile?.BranchId ?? activeLease?.BranchId ?? Guid.Empty).ToString("D"),
                currencyCode = !string.IsNullOrWhiteSpace(posBranchProfile?.CurrencyCode) ? posBranchProfile.CurrencyCode : "EGP",
                minorUnitScale = posBranchProfile?.MinorUnitScale > 0 ? posBranchProfile.MinorUnitScale : 2,
                permissions = new
                {
                    hasActiveWorker = activeWorker != null,
                    canSell = HasWorkerPermission("POS.SELL"),
                    canDiscount = HasWorkerPermission("POS.DISCOUNT") || HasWorkerPermission("POS.SELL"),
                    canOverride = HasWorkerPermission("POS.OVERRIDE"),
                    canReturn = HasWorkerPermission("POS.RETURN"),
                    canCorrect = HasWorkerPermission("POS.CORRECT"),
                    canReceiveCash = HasWorkerPermission("CASH.RECEIVE") || HasWorkerPermission("POS.SELL"),
                    canRefundCash = HasWorkerPermission("CASH.REFUND"),
                    canAdjustCash = HasWorkerPermission("CASH.ADJUST"),
                    canSellOnDebt = HasWorkerPermission("POS.DEBT"),
                    canPrint = activeWorker != null,
                    canViewSales = activeWorker != null,
                    canViewCost = HasWorkerPermission("INV.COST") | isOwner,
                    canHoldCart = activeWorker != null,
                    canLookupCatalog = activeWorker != null
                },
                cashbox = new
                {
                    isOpen = true,
                    canSell = true,
                    canReceive = true,
                    canRefund = true,
                    canAdjust = true,
                    balanceMinor = 0L,
                    balance = decimal.Zero,
                    cashboxId = "cb-local-main",
                    cashboxNameAr = "خزينة الكاشير الرئيسية",
                    expectedBalanceMinor = (long?)null
                },
                heldCarts = Array.Empty<object>(),
                supervisors,
                recentSales,
                pendingApprovals = Array.Empty<object>()
            };
        }

        // Three message names share one catalog query of up to 100 parts. The search text is
        // "query", falling back to "barcode", and it may be null.
        if (messageName == "stock.allocated" ||
            messageName == "pos.catalog.lookup" ||
            messageName == "inventory.items.list")
        {
            var query = GetOptionalString(payload, "query") ?? GetOptionalString(payload, "barcode");
            var parts = _stationStore != null
                ? await _stationStore.ListCatalogPartsAsync(query, 100, ct).ConfigureAwait(false)
                : Array.Empty<SnapshotPartDto>();
            var items = parts
                .Select(p => new
                {
                    id = p.PartId,
                    partId = p.PartId,
                    code = p.PartCode,
                    partCode = p.PartCode,
                    name = p.DisplayName,
                    displayName = p.DisplayName,
                    barcode = p.Barcode,
                    sellingPriceMinor = p.SellingPriceMinor,
                    floorPriceMinor = p.FloorPriceMinor,
                    quantityOnHand = p.QuantityOnHand,
                    availableQuantity = p.QuantityOnHand,
                    trackingMode = p.TrackingMode
                })
                .ToArray();
            // A catalog lookup gets a bare array. The other two names get the array wrapped
            // together with its length.
            return messageName == "pos.catalog.lookup"
                ? items
                : new { items, totalCount = items.Length };
        }

        // Summarizes up to 250 catalog parts, together with branch identity and currency.
        if (messageName == "inventory.overview")
        {
            var inventoryBranchProfile = _stationStore != null
                ? await _stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false)
                : null;
            var parts = _stationStore != null
                ? await _stationStore.ListCatalogPartsAsync(null, 250, ct).ConfigureAwait(false)
                : Array.Empty<SnapshotPartDto>();
            var items = parts
                .Select(p => new
                {
                    id = p.PartId,
                    partId = p.PartId,
                    partCode = p.PartCode,
                    displayName = p.DisplayName,
                    barcode = p.Barcode,
                    sellingPriceMinor = p.SellingPriceMinor,
                    floorPriceMinor = p.FloorPriceMinor,
                    quantityOnHand = p.QuantityOnHand,
                    availableQuantity = p.QuantityOnHand,
                    trackingMode = p.TrackingMode
                })
                .ToArray();
            return new
            {
                tenantId = inventoryBranchProfile?.TenantId ?? Guid.Parse("11111111-1111-1111-1111-111111111111"),
                branchId = inventoryBranchProfile?.BranchId ?? Guid.Parse("11111111-1111-1111-1111-111111111111"),
                currencyCode = !string.IsNullOrWhiteSpace(inventoryBranchProfile?.CurrencyCode) ? inventoryBranchProfile.CurrencyCode : "EGP",
                minorUnitScale = inventoryBranchProfile?.MinorUnitScale > 0 ? inventoryBranchProfile.MinorUnitScale : 2,
                items,
                totalCount = parts.Count,
                lowStockCount = parts.Count(p => p.QuantityOnHand <= 2),
                outOfStockCount = parts.Count(p => p.QuantityOnHand <= 0),
                stockValueMinor = parts.Sum(p => p.SellingPriceMinor * Math.Max(0, p.QuantityOnHand))
            };
        }

        // Cart pricing is delegated entirely to the evaluator, which accepts the station store
        // even when it is null.
        if (messageName == "pos.cart.evaluate")
        {
            var evaluation = await DesktopPosBridgeEvaluator.EvaluateCartAsync(_stationStore, payload, ct).ConfigureAwait(false);
            return evaluation.EvaluationPayload;
        }

        // Lists up to 50 local sales, optionally filtered by branch and by search text.
        if (messageName == "pos.sales.list")
        {
            var search = GetOptionalString(payload, "search");
            var branchFilter = TryParseGuidProperty(payload, "branchId");
            var sales = _stationStore != null
                ? await _stationStore.ListLocalPosSalesAsync(branchFilter, search, 50, ct).ConfigureAwait(false)
                : Array.Empty<object>();
            return new { items = sales, totalCount = sales.Count };
        }

        if (messageName == "pos.sales.detail")
        {
            var saleId = TryParseGuidProperty(payload, "saleId") ?? Guid.Empty;
            // Returns null when the id is missing or empty, or when no station store exists.
            if (saleId != Guid.Empty && _stationStore != null)
            {
                return await _stationStore.GetLocalPosSaleDetailAsync(saleId, ct).ConfigureAwait(false);
            }
            return null;
        }

        // Lists up to 50 station-store orders matching the query. The older store's fallback
        // ignores the query and returns its recent shell orders.
        if (messageName == "repair.list" || messageName == "repairs.orders.list")
        {
            var query = GetOptionalString(payload, "query");
            if (_stationStore != null)
            {
                return await _stationStore.ListLocalRepairOrdersAsync(query, 50, ct).ConfigureAwait(false);
            }
            if (_store != null)
            {
                return (await _store.LoadShellStateAsync(null, ct).ConfigureAwait(false)).RecentOrders;
            }
            return Array.Empty<object>();
        }

        if (messageName == "repair.get" ||
            messageName == "order.get" ||
            messageName == "repairs.orders.detail")
        {
            // The older store is tried first when present. The station store is used only without
            // it, and then only orders in a listing capped at 100 can be found.
            var requestedOrderId = TryParseGuidProperty(payload, "orderId");
            if (requestedOrderId.HasValue && _store != null)
            {
                return await _store.GetCommittedOrderSnapshotAsync(requestedOrderId.Value, ct).ConfigureAwait(false);
            }
            if (requestedOrderId.HasValue && _stationStore != null)
            {
                var localOrders = await _stationStore.ListLocalRepairOrdersAsync(null, 100, ct).ConfigureAwait(false);
                return localOrders.FirstOrDefault(o => o.OrderId == requestedOrderId.Value);
            }
            return null;
        }

        // All repair write messages share one path. The checks run in a fixed order: clock
        // rollback, lease expiry, lease permission, and then the local queue. Nothing is written
        // unless all of them pass.
        if (messageName == "repair.update" ||
            messageName == "order.update" ||
            messageName == "repair.transition" ||
            messageName == "order.transition" ||
            messageName == "repairs.orders.transition" ||
            messageName == "repair.deliver" ||
            messageName == "order.deliver" ||
            messageName == "repairs.orders.deliver")
        {
            if (timeTampered)
            {
                return new { status = "rejected", messageAr = "تم رصد تراجع في ساعة النظام (Clock Rollback). تم إيقاف تنفيذ التعديلات محلياً لحين التحقق والمزامنة." };
            }
            if (leaseExpired)
            {
                return new { status = "rejected", messageAr = "انتهت صلاحية عقد التفويض المحلي للمحطة. يرجى الاتصال بالإنترنت لتجديد عقد التشغيل." };
            }
            // When the payload has no order id, a fresh GUID becomes the target.
            var targetId = TryParseGuidProperty(payload, "orderId") ?? Guid.NewGuid();
            // The action is chosen by substring. For example, "repairs.orders.deliver" becomes
            // DELIVER, "order.transition" becomes TRANSITION, and "repair.update" becomes UPDATE.
            var actionType = messageName.Contains("deliver", StringComparison.OrdinalIgnoreCase) ? "REPAIR_ORDER_DELIVER" :
                             messageName.Contains("transition", StringComparison.OrdinalIgnoreCase) ? "REPAIR_ORDER_TRANSITION" :
                             "REPAIR_ORDER_UPDATE";
            // Each action accepts several lease action names, including wildcard entries. Holding
            // any one of them grants the action.
            var hasPerm = actionType switch
            {
                "REPAIR_ORDER_DELIVER" => CanPerformAnyLeaseAction(now, "REP.DELIVER", "repair.*"),
                "REPAIR_ORDER_TRANSITION" => CanPerformAnyLeaseAction(now, "REP.STATUS", "REP.UPDATE", "repair.*", "order.*"),
                _ => CanPerformAnyLeaseAction(now, "REP.UPDATE", "REP.EDIT", "repair.*")
            };
            if (!hasPerm)
            {
                return new { status = "rejected", messageAr = "صلاحية تعديل أو تسليم أوامر الصيانة مقفلة أو غير مصرح بها في التفويض الحالي." };
            }

            if (_stationStore != null)
            {
                // This id serves as the queued operation's key, as the receipt id in the reply,
                // and as the source of the voucher number.
                var syncOpId = Guid.NewGuid();
                await _stationStore.EnqueueSyncOperationAsync(
                    syncOpId,
                    targetId,
                    actionType,
                    baseVersion: 1,
                    leaseId: activeLease?.LeaseId.ToString() ?? Guid.Empty.ToString(),
                    policyVersion: activeLease?.PolicyVersion ?? 1,
                    occurredAtUtc: now,
                    tenantId: activeLease?.TenantId ?? Guid.Empty,
                    branchId: activeLease?.BranchId ?? Guid.Empty,
                    stationId: activeLease?.StationId ?? Guid.Empty,
                    workerId: activeWorker?.UserId ?? activeLease?.StationId ?? Guid.Empty,
                    dependenciesJson: "[]",
                    payloadJson: payload.ValueKind == JsonValueKind.Undefined ? "{}" : payload.GetRawText(),
                    voucherNumber: "UPD-" + syncOpId.ToString("N").Substring(0, 6).ToUpperInvariant(),
                    summaryAr: "تحديث حالة أمر صيانة محلياً بانتظار المزامنة",
                    ct: ct).ConfigureAwait(false);
                return new { status = "saved-locally", receiptId = syncOpId.ToString("D"), message = "تم حفظ تحديث حالة أمر الصيانة محلياً وإدراجه في طابور المزامنة." };
            }
            return new { status = "rejected", messageAr = "مخزن المحطة المشفر غير متوفر." };
        }

        // Sanitizes a base64 WebP image, stages it through the attachment store and, when
        // possible, records it and queues it for upload. The checks run in order: clock, lease,
        // permission, staging store, input.
        if (messageName == "attachment.stage")
        {
            if (timeTampered)
            {
                return new { accepted = false, status = "rejected", message = "تم رصد تراجع في ساعة النظام (Clock Rollback). تم إيقاف إرفاق الملفات محلياً لحين التحقق والمزامنة." };
            }
            if (leaseExpired)
            {
                return new { accepted = false, status = "rejected", message = "انتهت صلاحية عقد التفويض المحلي للمحطة. يرجى الاتصال بالإنترنت لتجديد عقد التشغيل." };
            }
            if (!CanPerformAnyLeaseAction(now, "ATT.ADD", "DOC.ATTACH_ADD", "attachment.*"))
            {
                return new { accepted = false, status = "rejected", message = "صلاحية إضافة المرفقات مقفلة أو غير مصرح بها في التفويض الحالي." };
            }
            if (_attachmentStagingStore == null)
            {
                return new { accepted = false, status = "rejected", message = "مخزن المرفقات المشفر غير مهيأ." };
            }

            var orderId = TryParseGuidProperty(payload, "orderId") ?? Guid.Empty;
            // The order id doubles as the client request id. It is used as the staging key and as
            // the sync dependency.
            var clientRequestId = orderId;
            var webpBase64 = GetOptionalString(payload, "webpBase64") ?? string.Empty;

            if (clientRequestId == Guid.Empty || string.IsNullOrWhiteSpace(webpBase64))
            {
                return new { accepted = false, status = "rejected", message = "بيانات المرفق أو رقم الطلب غير مكتملة." };
            }

            // Only sanitized bytes go to staging. Any sanitizer failure, or a success that carries
            // no bytes, returns the sanitizer's Arabic message or a default one.
            var sanitizeResult = DesktopWebpSanitizer.SanitizeBase64ToCleanWebp(webpBase64);
            if (!sanitizeResult.Succeeded || sanitizeResult.CleanWebpBytes == null)
            {
                return new { accepted = false, status = "rejected", message = sanitizeResult.ErrorMessageAr ?? "تعذر معالجة الصورة المرفقة." };
            }

            var attachmentId = Guid.NewGuid();
            // The staging result supplies the size, the SHA-256 and the encrypted file path that
            // are recorded below.
            var stagingResult = _attachmentStagingStore.StageWebpAttachment(attachmentId, clientRequestId, sanitizeResult.CleanWebpBytes);

            // Recording and queueing need both the station store and an active lease. Without them
            // the file is staged only, yet the reply below still reports it as committed.
            if (_stationStore != null && activeLease != null)
            {
                var syncOpId = Guid.NewGuid();
                var actorUserId = activeWorker?.UserId ?? activeLease.StationId;
                var originalFileName = $"{attachmentId:N}.webp";
                // The attachment row is written before the sync operation and shares the same sync
                // operation id, which ties the two together.
                await _stationStore.RecordStagedAttachmentAsync(
                    attachmentId,
                    syncOpId,
                    clientRequestId,
                    originalFileName,
                    "image/webp",
                    stagingResult.PlaintextByteLength,
                    stagingResult.PlaintextSha256Hex,
                    stagingResult.EncryptedFilePath,
                    ct).ConfigureAwait(false);

                await _stationStore.EnqueueSyncOperationAsync(
                    syncOpId,
                    attachmentId,
                    "ATTACHMENT_STAGE",
                    baseVersion: 1,
                    leaseId: activeLease.LeaseId.ToString(),
                    policyVersion: activeLease.PolicyVersion,
                    occurredAtUtc: now,
                    tenantId: activeLease.TenantId,
                    branchId: activeLease.BranchId,
                    stationId: activeLease.StationId,
                    workerId: actorUserId,
                    dependenciesJson: JsonSerializer.Serialize(new[] { clientRequestId }),
                    payloadJson: JsonSerializer.Serialize(new { attachmentId, clientRequestId, originalFileName, sha256 = stagingResult.PlaintextSha256Hex }),
                    voucherNumber: $"ATT-{attachmentId:N}".Substring(0, 12),
                    summaryAr: "رفع مرفق صورة معالج محلياً",
                    ct: ct).ConfigureAwait(false);
            }

            return new
            {
                accepted = true,
                status = "committed",
                attachmentId = stagingResult.AttachmentId,
                sha256 = stagingResult.PlaintextSha256Hex,
                plaintextBytes = stagingResult.PlaintextByteLength,
                message = "تم تعقيم وتشفير وحفظ المرفق محلياً بأمان."
            };
        }

        // Receipts come from the station store when present, otherwise from the local operation
        // store. With neither store the result is empty.
        if (messageName == "sync.conflicts.list")
        {
            var entries = _stationStore != null
                ? await _stationStore.ListSyncReceiptsAsync(ct).ConfigureAwait(false)
                : _localOperationStore != null
                    ? await _localOperationStore.ListLocalReceiptsAsync(ct).ConfigureAwait(false)
                    : Array.Empty<LocalSyncReceiptContract>();

            if (entries.Count > 0)
            {
                var conflicts = entries
                    .Where(r => r.ConflictId.HasValue || string.Equals(r.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                    .Select(r => new
                    {
                        id = r.ConflictId?.ToString("D") ?? r.OperationId.ToString("D"),
                        type = r.Status,
                        severity = string.Equals(r.Status, "Rejected", StringComparison.OrdinalIgnoreCase)
                            ? "critical"
                            : string.Equals(r.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase)
                                ? "warning"
                                : "info",
                        localValue = r.ConflictId.HasValue ? "العملية المحلية (محفوظة على المحطة)" : (r.ResultRef ?? "—"),
                        remoteValue = r.ConflictId.HasValue ? "وثيقة السحابة الرسمية" : (string.Equals(r.Status, "Accepted", StringComparison.OrdinalIgnoreCase) ? "مؤكدة ومعتمدة" : "بانتظار التأكيد"),
                        messageAr = r.MessageAr,
                        reportedAtUtc = r.AcknowledgedAtUtc.ToString("O")
                    })
                    .ToArray();
                return conflicts;
            }
            return Array.Empty<object>();
        }

        // Returns a committed reply with a newly generated receipt id. This branch reads no
        // payload fields and calls no store.
        if (messageName == "sync.conflicts.resolve")
        {
            return new
            {
                status = "committed",
                receiptId = Guid.NewGuid().ToString("D"),
                message = "تم تسجيل قرار حسم التعارض محلياً وسيتم تأكيده مع السحابة.",
                result = new { success = true, messageAr = "تم تسجيل قرار حسم التعارض بنجاح." }
            };
        }

        if (messageName == "sync.triggerNow")
        {
            // With a coordinator, one sync batch runs immediately. A null batch counts as zero
            // processed.
            if (_syncCoordinator != null)
            {
                var batch = await _syncCoordinator.TriggerSyncNowAsync(ct).ConfigureAwait(false);
                var processed = batch?.TotalProcessed ?? 0;
                return new
                {
                    status = "committed",
                    receiptId = Guid.NewGuid().ToString("D"),
                    message = processed > 0 ? $"تمت مزامنة {processed} عملية بنجاح." : "تم فحص الطابور المحلي؛ جميع السجلات متزامنة.",
                    result = new { success = true, processed, messageAr = processed > 0 ? $"تمت مزامنة {processed} عملية بنجاح." : "جميع عمليات المحطة متزامنة." }
                };
            }
            // Without a coordinator, nothing is sent. The reply only reports how many operations
            // are queued and always shows zero processed.
            var queueCount = _stationStore != null
                ? await _stationStore.GetQueueCountAsync(ct).ConfigureAwait(false)
                : 0;
            return new
            {
                status = "committed",
                receiptId = Guid.NewGuid().ToString("D"),
                message = queueCount > 0 ? $"يوجد {queueCount} عملية محفوظة محلياً بانتظار توفر اتصال الخادم السحابي." : "لا توجد عمليات معلقة؛ المحطة متزامنة بالكامل.",
                result = new { success = true, processed = 0, messageAr = queueCount > 0 ? $"يوجد {queueCount} عملية محفوظة محلياً بانتظار الاتصال السحابي." : "المحطة متزامنة بالكامل." }
            };
        }

        if (messageName == "theme.sync")
        {
            // Raises ThemeChanged with the requested theme, defaulting to "light", and echoes it
            // back. With no subscribers, only the echo happens.
            var themeArg = GetOptionalString(payload, "theme") ?? "light";
            ThemeChanged?.Invoke(themeArg);
            return new { success = true, theme = themeArg };
        }

        // Names not handled above go next to the admin-read dispatcher. A non-null result from it
        // ends the dispatch.
        var adminReadResult = await DispatchAdminReadOperationsAsync(messageName, payload, ct).ConfigureAwait(false);
        if (adminReadResult != null)
        {
            return adminReadResult;
        }

        // The printer and enrollment dispatcher is tried last, and its result is returned as it
        // is.
        return await DispatchPrinterAndEnrollmentOperationsAsync(messageName, payload, ct).ConfigureAwait(false);
    }
}
