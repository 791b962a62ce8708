/*
 * Routes the field-facing bridge messages to whichever backing store is configured: shell loading,
 * branch switching, order search, preferences, cash receipts, POS sales, repair intake, drafts and
 * the sync queue. Each call computes a current time and the clock and lease gating flags once,
 * then switches on the message name. The receipt, sale and intake handlers run in the same order:
 * clock check, lease check, action permission, then a local record followed by a queued sync
 * operation that shares its id. Names not handled here go to
 * DispatchWorkspaceAndHybridOperationsAsync.
 */
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Bridge;

public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// Every collaborator used here may be null, and each case picks a path by which ones are
    /// present. Results are anonymous objects: write cases report a status of "committed" or
    /// "rejected" with a message, and read cases return data directly.
    /// </summary>
    private async Task<object?> DispatchFieldOperationsAsync(string messageName, JsonElement payload, CancellationToken ct)
    {
        // Falls back in order: the tracker's trusted time, then the timestamp of its latest
        // record, then the system clock. Without a tracker the system clock is always used.
        var nowUtc = _timeTracker?.GetTrustedUtcNow()
            ?? _timeTracker?.LatestRecord?.RecordedAtUtc
            ?? DateTimeOffset.UtcNow;
        var activeLease = _leaseManager?.ActiveLease;
        var activeSession = _sessionManager?.ActiveSession;
        // With no tracker this is false, so no clock gating applies. Otherwise a detected rollback
        // or untrusted time blocks the financial and intake cases.
        var clockBlocked = _timeTracker != null && (_timeTracker.RollbackDetected || !_timeTracker.IsTimeTrusted);
        // False when there is no lease manager. Otherwise blocked when there is no active lease or
        // the lease status at nowUtc is anything other than Active. The read and draft cases
        // ignore both flags.
        var leaseBlocked = _leaseManager != null
            && (activeLease is null || _leaseManager.EvaluateStatus(nowUtc) != LeaseOperationalStatus.Active);

        switch (messageName)
        {
            case "shell.load":
            {
                if (_store != null)
                {
                    // A missing or unparseable branchId reaches the store as null. The queue is
                    // then listed for the branch the store actually selected, so shell state and
                    // pending items always refer to the same branch.
                    var shellState = await _store.LoadShellStateAsync(TryParseGuidProperty(payload, "branchId"), ct).ConfigureAwait(false);
                    var pendingQueue = await _store.ListPendingQueueAsync(shellState.SelectedBranchId, ct).ConfigureAwait(false);
                    return BuildHydratedShellPayload(shellState, pendingQueue);
                }

                // Without a workspace store, the station-backed shell state is built instead.
                return await BuildStationShellStatePayloadAsync(TryParseGuidProperty(payload, "branchId"), ct).ConfigureAwait(false);
            }

            case "context.switchBranch":
            {
                if (_store != null)
                {
                    // Unlike shell.load, a missing branch id is replaced by the configured primary
                    // branch before switching.
                    var branchId = TryParseGuidProperty(payload, "branchId") ?? _store.Options.PrimaryBranchId;
                    var shellState = await _store.SwitchBranchAsync(branchId, ct).ConfigureAwait(false);
                    var pendingQueue = await _store.ListPendingQueueAsync(shellState.SelectedBranchId, ct).ConfigureAwait(false);
                    return BuildHydratedShellPayload(shellState, pendingQueue);
                }

                return await BuildStationShellStatePayloadAsync(TryParseGuidProperty(payload, "branchId"), ct).ConfigureAwait(false);
            }

            case "orders.search":
            {
                if (_store != null)
                {
                    var branchId = TryParseGuidProperty(payload, "branchId") ?? _store.Options.PrimaryBranchId;
                    var query = GetOptionalString(payload, "query");
                    var code = GetOptionalString(payload, "code");
                    // The workspace store receives query and code as separate filters.
                    return await _store.SearchOrdersAsync(branchId, query, code, ct).ConfigureAwait(false);
                }

                // The station path takes a single search text, and code wins over query when both
                // are given. Results are capped at 50 orders.
                var searchText = GetOptionalString(payload, "code") ?? GetOptionalString(payload, "query");
                if (_stationStore != null)
                {
                    return await _stationStore.ListLocalRepairOrdersAsync(searchText, 50, ct).ConfigureAwait(false);
                }

                // With neither store, the result is an empty list rather than a rejection.
                return Array.Empty<object>();
            }

            case "preferences.save":
            {
                if (_store != null)
                {
                    // A missing or non-object input is not an error here: the current preferences
                    // are returned unchanged, as they are when deserialization yields null.
                    if (!payload.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object)
                    {
                        return (await _store.LoadShellStateAsync(null, ct).ConfigureAwait(false)).Preferences;
                    }

                    var request = JsonSerializer.Deserialize<SaveWorkspacePreferencesContract>(input.GetRawText(), JsonOptions);
                    if (request is null)
                    {
                        return (await _store.LoadShellStateAsync(null, ct).ConfigureAwait(false)).Preferences;
                    }

                    return await _store.SavePreferencesAsync(request, ct).ConfigureAwait(false);
                }

                // Without a workspace store, preference saving goes to the station workspace path,
                // which reads the payload itself.
                return await SaveStationWorkspacePreferencesAsync(payload, ct).ConfigureAwait(false);
            }

            case "repair.receivePayment":
            {
                // Gating runs in a fixed order, clock then lease then permission then input, and
                // the first failure returns a rejection with no write.
                if (clockBlocked)
                {
                    return new { status = "rejected", message = "تم رصد تراجع في ساعة النظام (Clock Rollback). تم إيقاف إنشاء العمليات المالية محلياً لحين التحقق والمزامنة." };
                }

                if (leaseBlocked)
                {
                    return new { status = "rejected", message = "انتهت صلاحية عقد التفويض المحلي للمحطة. يرجى الاتصال بالإنترنت لتجديد عقد التشغيل." };
                }

                // Holding any one of these action codes is enough, including the wildcard entry
                // for repair actions.
                if (!CanPerformAnyLeaseAction(nowUtc, new[] { "REP.RECEIVE_PAYMENT", "CASH.RECEIVE", "CASH.COLLECT", "repair.*" }))
                {
                    return new { status = "rejected", message = "صلاحية استلام الدفعات النقدية مقفلة أو غير مصرح بها في التفويض الحالي." };
                }

                if (!payload.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object)
                {
                    return new { status = "rejected", message = "بيانات طلب استلام الدفعة النقدية غير مكتملة." };
                }

                var request = JsonSerializer.Deserialize<DesktopReceivePaymentRequestContract>(input.GetRawText(), JsonOptions);
                if (request is null)
                {
                    return new { status = "rejected", message = "تعذر قراءة بيانات سند القبض النقدي." };
                }

                // Because activeLease comes from _leaseManager, a missing lease manager also
                // leaves activeLease null. In that case both store paths are skipped and the case
                // ends at the final rejection.
                if (_stationStore != null && activeLease != null)
                {
                    // Only positive amounts are charged against the lease's cash allowance. A zero
                    // amount skips the check and is still recorded.
                    if (_leaseManager != null && request.AmountMinor > 0L && !_leaseManager.TryConsumeCash(request.AmountMinor, nowUtc, out var cashError))
                    {
                        return new { status = "rejected", message = cashError ?? "تم تجاوز الحد الأقصى للتحصيل النقدي المسموح به في عقد المحطة." };
                    }

                    // Receipts draw from the "REC" number series. An exhausted quota rejects the
                    // receipt.
                    var allocation = await _stationStore.AllocateVoucherNumberAsync("REC", ct).ConfigureAwait(false);
                    if (allocation.IsExhausted)
                    {
                        return new { status = "rejected", message = "نفدت حصة أرقام السندات المحلية المحجوزة للمحطة. يرجى الاتصال بالإنترنت لتجديد الحصة." };
                    }

                    // The same id is used for the local receipt and its queued sync operation,
                    // which links the two.
                    var operationId = Guid.NewGuid();
                    // Without a signed-in session, the station id is recorded as the acting user.
                    var userId = activeSession?.UserId ?? activeLease.StationId;

                    await _stationStore.RecordLocalCashReceiptAsync(
                        operationId,
                        allocation.VoucherNumber,
                        activeLease.TenantId,
                        activeLease.BranchId,
                        userId,
                        "REPAIR_ORDER",
                        request.OrderId,
                        request.AmountMinor,
                        request.PaymentMethod,
                        ct).ConfigureAwait(false);

                    // The raw input object is queued as the sync payload. The summary embeds the
                    // amount in minor units, so 1500 appears as 1500, not as a decimal.
                    await _stationStore.EnqueueSyncOperationAsync(
                        operationId,
                        request.OrderId,
                        "REPAIR_PAYMENT_RECEIVE",
                        1L,
                        activeLease.LeaseId.ToString(),
                        activeLease.PolicyVersion,
                        nowUtc,
                        activeLease.TenantId,
                        activeLease.BranchId,
                        activeLease.StationId,
                        userId,
                        "[]",
                        input.GetRawText(),
                        allocation.VoucherNumber,
                        $"تحصيل دفعة صيانة بقيمة {request.AmountMinor} لسند {allocation.VoucherNumber}",
                        ct).ConfigureAwait(false);

                    return new
                    {
                        status = "committed",
                        operationId = operationId.ToString("D"),
                        voucherNumber = allocation.VoucherNumber,
                        message = "تم تسجيل سند القبض محلياً بنجاح وحفظه في طابور المزامنة.",
                        result = new { voucherNumber = allocation.VoucherNumber, amountMinor = request.AmountMinor }
                    };
                }

                // Fallback store that performs the whole payment itself. Its Succeeded flag
                // decides the reported status, and its result object is passed back unchanged.
                if (_localOperationStore != null && activeLease != null)
                {
                    var userId = activeSession?.UserId ?? activeLease.StationId;
                    var result = await _localOperationStore.ExecuteRepairPaymentAsync(request, activeLease, userId, nowUtc, ct).ConfigureAwait(false);
                    return new
                    {
                        status = result.Succeeded ? "committed" : "rejected",
                        operationId = result.OperationId.ToString("D"),
                        voucherNumber = result.VoucherNumber,
                        message = result.MessageAr,
                        result
                    };
                }

                // Reached when neither store can be used with an active lease.
                return new { status = "rejected", message = "مخزن العمليات المحلية غير متوفر." };
            }

            // Three message names are aliases that share one sale handler.
            case "pos.confirmSale":
            case "pos.sales.confirm":
            case "sale.submit":
            {
                if (clockBlocked)
                {
                    return new { status = "rejected", message = "تم رصد تراجع في ساعة النظام (Clock Rollback). تم إيقاف إنشاء العمليات المالية محلياً لحين التحقق والمزامنة." };
                }

                if (leaseBlocked)
                {
                    return new { status = "rejected", message = "انتهت صلاحية عقد التفويض المحلي للمحطة. يرجى الاتصال بالإنترنت لتجديد عقد التشغيل." };
                }

                // Any one of the sale action codes or their wildcards grants permission.
                if (!CanPerformAnyLeaseAction(nowUtc, new[] { "POS.SALE", "POS.SELL", "pos.*", "sale.*" }))
                {
                    return new { status = "rejected", message = "صلاحية تنفيذ المبيعات مقفلة أو غير مصرح بها في التفويض الحالي." };
                }

                if (!payload.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object)
                {
                    return new { status = "rejected", message = "بيانات طلب البيع غير مكتملة." };
                }

                // The cart is evaluated from the whole payload, not only from input. _stationStore
                // is passed even when it is null.
                var evaluated = await DesktopPosBridgeEvaluator.EvaluateCartAsync(_stationStore, payload, ct).ConfigureAwait(false);
                // A cart that evaluates to zero sale lines is rejected before any override or
                // write.
                if (evaluated.SaleLines.Count == 0)
                {
                    return new { status = "rejected", message = "سلة المبيعات فارغة أو غير صالحة." };
                }

                // The override request is evaluated on its own line, so the non-short-circuit |
                // here only combines two values that are already computed.
                var priceOverrideRequested = HasRequestedPriceOverride(payload, input);
                Guid? approverUserId = null;
                // A supervisor approval is needed when any line falls below its price floor or an
                // override was asked for. A failed verification rejects the sale with the
                // verifier's message.
                if (evaluated.AnyBelowPriceFloor | priceOverrideRequested)
                {
                    var (approved, errorMessage, approverId) = await DesktopPosBridgeEvaluator
                        .VerifySupervisorOverrideWithApproverAsync(_stationStore, _timeTracker, payload, activeSession, ct)
                        .ConfigureAwait(false);
                    if (!approved)
                    {
                        return new { status = "rejected", message = errorMessage };
                    }

                    approverUserId = approverId;
                }

                // Unlike receipts and intake, this path does not require an active lease. Missing
                // lease values fall back to empty ids and policy version 1.
                if (_stationStore != null)
                {
                    // Only the physical cash portion counts against the lease's cash cap. A fully
                    // non-cash sale with zero physical cash skips the check.
                    if (_leaseManager != null && evaluated.PhysicalCashPaidMinor > 0L && !_leaseManager.TryConsumeCash(evaluated.PhysicalCashPaidMinor, nowUtc, out var cashError))
                    {
                        return new { status = "rejected", message = cashError ?? "تم تجاوز الحد الأقصى للمبيعات النقدية في عقد المحطة." };
                    }

                    // Invoices draw from the "INV" number series, and an exhausted quota rejects
                    // the sale.
                    var allocation = await _stationStore.AllocateVoucherNumberAsync("INV", ct).ConfigureAwait(false);
                    if (allocation.IsExhausted)
                    {
                        return new { status = "rejected", message = "نفدت حصة أرقام الفواتير المحلية المحجوزة للمحطة. يرجى الاتصال بالإنترنت لتجديد الحصة." };
                    }

                    // saleId serves as both the operation id and the entity id of the queued
                    // operation.
                    var saleId = Guid.NewGuid();
                    var tenantId = activeLease?.TenantId ?? Guid.Empty;
                    // Without a lease, the branch comes from the cart evaluation rather than an
                    // empty id.
                    var branchId = activeLease?.BranchId ?? evaluated.BranchId;
                    var stationId = activeLease?.StationId ?? Guid.Empty;
                    var leaseId = activeLease?.LeaseId.ToString() ?? Guid.Empty.ToString();
                    var policyVersion = activeLease?.PolicyVersion ?? 1L;
                    var userId = activeSession?.UserId ?? stationId;

                    // Only the fact that an approver exists is stored with the sale. The
                    // approver's id travels in the queued payload.
                    await _stationStore.RecordLocalPosSaleAsync(
                        saleId,
                        allocation.VoucherNumber,
                        tenantId,
                        branchId,
                        userId,
                        evaluated.CustomerName,
                        evaluated.CustomerPhone,
                        evaluated.GrandTotalMinor,
                        evaluated.PaymentMethod,
                        evaluated.SaleLines,
                        evaluated.LinesGrossMinor,
                        evaluated.LinesDiscountTotalMinor,
                        evaluated.CartDiscountMinor,
                        evaluated.TaxAmountMinor,
                        approverUserId.HasValue,
                        ct).ConfigureAwait(false);

                    // The queued payload is rebuilt from input together with the override flag and
                    // approver id, rather than queuing the raw input as receipts do.
                    var queuedPayloadJson = DesktopPosBridgeEvaluator.BuildQueuedPosSalePayloadJson(input, approverUserId.HasValue, approverUserId);

                    await _stationStore.EnqueueSyncOperationAsync(
                        saleId,
                        saleId,
                        "POS_SALE_CONFIRM",
                        1L,
                        leaseId,
                        policyVersion,
                        nowUtc,
                        tenantId,
                        branchId,
                        stationId,
                        userId,
                        "[]",
                        queuedPayloadJson,
                        allocation.VoucherNumber,
                        "فاتورة مبيعات مباشرة رقم " + allocation.VoucherNumber,
                        ct).ConfigureAwait(false);

                    // The stored sale is read back so the response shows the record as persisted.
                    var saleDetail = await _stationStore.GetLocalPosSaleDetailAsync(saleId, ct).ConfigureAwait(false);

                    // Ids, voucher number and sale detail appear both at the top level and under
                    // result. replayed is always false on this path.
                    return new
                    {
                        status = "committed",
                        operationId = saleId.ToString("D"),
                        voucherNumber = allocation.VoucherNumber,
                        message = "تم تسجيل فاتورة البيع محلياً بنجاح وحفظها في طابور المزامنة.",
                        replayed = false,
                        sale = saleDetail,
                        result = new
                        {
                            saleId = saleId.ToString("D"),
                            replayed = false,
                            sale = saleDetail,
                            voucherNumber = allocation.VoucherNumber,
                            grandTotalMinor = evaluated.GrandTotalMinor
                        }
                    };
                }

                // Deserialization happens only on the fallback path. A null request or a missing
                // lease leads to the final rejection.
                var saleRequest = JsonSerializer.Deserialize<DesktopCreateSaleRequestContract>(input.GetRawText(), JsonOptions);
                if (_localOperationStore != null && activeLease != null && saleRequest is not null)
                {
                    var userId = activeSession?.UserId ?? activeLease.StationId;
                    var result = await _localOperationStore.ExecuteSaleAsync(saleRequest, activeLease, userId, nowUtc, ct).ConfigureAwait(false);
                    return new
                    {
                        status = result.Succeeded ? "committed" : "rejected",
                        operationId = result.OperationId.ToString("D"),
                        voucherNumber = result.VoucherNumber,
                        message = result.MessageAr,
                        result
                    };
                }

                return new { status = "rejected", message = "مخزن المبيعات المحلي غير متوفر." };
            }

            // Three message names are aliases that share one intake handler.
            case "repair.intake":
            case "intake.submit":
            case "repairs.orders.receive":
            {
                if (clockBlocked)
                {
                    return new { status = "rejected", message = "تم رصد تراجع في ساعة النظام (Clock Rollback). تم إيقاف إنشاء العمليات المالية محلياً لحين التحقق والمزامنة." };
                }

                if (leaseBlocked)
                {
                    return new { status = "rejected", message = "انتهت صلاحية عقد التفويض المحلي للمحطة. يرجى الاتصال بالإنترنت لتجديد عقد التشغيل." };
                }

                if (!CanPerformAnyLeaseAction(nowUtc, new[] { "REP.CREATE", "repair.*" }))
                {
                    return new { status = "rejected", message = "صلاحية استلام أجهزة الصيانة مقفلة أو غير مصرح بها في التفويض الحالي." };
                }

                // This path does not check that input is an object. Missing fields are filled with
                // defaults instead.
                if (_stationStore != null && activeLease != null)
                {
                    var allocation = await _stationStore.AllocateVoucherNumberAsync("REP", ct).ConfigureAwait(false);
                    // An exhausted or empty "REP" allocation does not reject the intake. A local
                    // number is built from six uppercase hex characters of a new Guid, for example
                    // "REP-3FA85F".
                    var orderNumber = !allocation.IsExhausted && !string.IsNullOrEmpty(allocation.VoucherNumber)
                        ? allocation.VoucherNumber
                        : "REP-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
                    var orderId = Guid.NewGuid();
                    var userId = activeSession?.UserId ?? activeLease.StationId;

                    // Each customer field is looked up first at the top level of the payload, then
                    // under input, then replaced by a literal default.
                    var customerName = GetOptionalString(payload, "customerName")
                        ?? (payload.TryGetProperty("input", out var nameInput) ? GetOptionalString(nameInput, "customerName") : null)
                        ?? "عميل صيانة";
                    var customerPhone = GetOptionalString(payload, "customerPhone")
                        ?? (payload.TryGetProperty("input", out var phoneInput) ? GetOptionalString(phoneInput, "customerPhone") : null)
                        ?? "01000000000";
                    // Under input, problemDescriptionAr is preferred over problemDescription.
                    var problemDescription = GetOptionalString(payload, "problemDescription")
                        ?? (payload.TryGetProperty("input", out var problemInput)
                            ? GetOptionalString(problemInput, "problemDescriptionAr") ?? GetOptionalString(problemInput, "problemDescription")
                            : null)
                        ?? "فحص وصيانة";

                    // The order is created with fixed device fields, the "RECEIVED" status and
                    // zero amounts. Only the customer and problem fields come from the request.
                    await _stationStore.RecordLocalRepairOrderAsync(
                        orderId,
                        orderNumber,
                        activeLease.TenantId,
                        activeLease.BranchId,
                        customerName,
                        customerPhone,
                        "Generic",
                        "Device",
                        null,
                        problemDescription,
                        "RECEIVED",
                        0L,
                        0L,
                        null,
                        userId,
                        ct).ConfigureAwait(false);

                    // Unlike receipts, the whole payload's raw text is queued, not only the input
                    // object.
                    await _stationStore.EnqueueSyncOperationAsync(
                        orderId,
                        orderId,
                        "REPAIR_ORDER_INTAKE",
                        1L,
                        activeLease.LeaseId.ToString(),
                        activeLease.PolicyVersion,
                        nowUtc,
                        activeLease.TenantId,
                        activeLease.BranchId,
                        activeLease.StationId,
                        userId,
                        "[]",
                        payload.GetRawText(),
                        orderNumber,
                        "استلام جهاز صيانة جديد رقم " + orderNumber,
                        ct).ConfigureAwait(false);

                    return new
                    {
                        status = "committed",
                        operationId = orderId.ToString("D"),
                        voucherNumber = orderNumber,
                        message = "تم تسجيل طلب الصيانة محلياً بنجاح.",
                        result = new { orderId = orderId.ToString("D"), orderNumber }
                    };
                }

                // The workspace path requires an input object and a non-null request. Its
                // rejections carry an empty operation id.
                if (_store != null)
                {
                    if (!payload.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object)
                    {
                        return new { status = "rejected", operationId = string.Empty, message = "بيانات طلب الاستلام غير مكتملة." };
                    }

                    var request = JsonSerializer.Deserialize<CreateWorkspaceIntakeRequest>(input.GetRawText(), JsonOptions);
                    if (request is null)
                    {
                        return new { status = "rejected", operationId = string.Empty, message = "تعذر قراءة نموذج الاستلام المرسل." };
                    }

                    // The status is whatever the store reports, and the operation id echoes the
                    // request's own OperationId rather than a new one.
                    var outcome = await _store.SaveSampleIntakeAndEnqueueAsync(request, ct).ConfigureAwait(false);
                    return new
                    {
                        status = outcome.StatusCode,
                        operationId = request.OperationId.ToString("D"),
                        message = outcome.MessageAr,
                        order = outcome.Order,
                        fieldErrors = outcome.FieldErrors
                    };
                }

                // Reached when neither store is configured, or when only the station store is
                // present without an active lease.
                return new { status = "rejected", message = "مخزن العمليات غير متوفر." };
            }

            case "draft.load":
            {
                // The kind defaults to "REPAIR_INTAKE" when the property is absent. A JSON null
                // gives null, which the ?? on the load call turns back into the same default.
                var draftKind = payload.TryGetProperty("draftKind", out var kindElement) ? kindElement.GetString() : "REPAIR_INTAKE";
                // Without a session, drafts are keyed to an empty user id, so every signed-out use
                // shares one draft slot per kind.
                var userId = activeSession?.UserId ?? Guid.Empty;
                string? draftJson;
                if (_stationStore != null)
                {
                    draftJson = await _stationStore.LoadDraftAsync(Guid.Empty, Guid.Empty, userId, draftKind ?? "REPAIR_INTAKE", ct).ConfigureAwait(false);
                }
                else
                {
                    // Without a station store, the session manager's single draft is returned
                    // regardless of kind. draftJson is null if there is no session manager.
                    draftJson = _sessionManager?.ActiveDraftJson;
                }

                return new { draftJson };
            }

            case "draft.save":
            {
                var draftKind = payload.TryGetProperty("draftKind", out var kindElement) ? kindElement.GetString() : "REPAIR_INTAKE";
                // A missing or null draftJson is saved as "{}".
                var draftJson = payload.TryGetProperty("draftJson", out var jsonElement) ? jsonElement.GetString() : "{}";
                var userId = activeSession?.UserId ?? Guid.Empty;
                // The draft is written to the session manager first and then, if present, to the
                // station store, so both hold the same text.
                _sessionManager?.SaveActiveDraft(draftJson ?? "{}");
                if (_stationStore != null)
                {
                    await _stationStore.SaveDraftAsync(Guid.Empty, Guid.Empty, userId, draftKind ?? "REPAIR_INTAKE", draftJson ?? "{}", ct).ConfigureAwait(false);
                }

                return new { ok = true };
            }

            case "draft.clear":
            {
                var draftKind = payload.TryGetProperty("draftKind", out var kindElement) ? kindElement.GetString() : "REPAIR_INTAKE";
                var userId = activeSession?.UserId ?? Guid.Empty;
                // Clearing mirrors saving: the in-memory draft and the stored draft of that kind
                // are both removed.
                _sessionManager?.ClearActiveDraft();
                if (_stationStore != null)
                {
                    await _stationStore.ClearDraftAsync(Guid.Empty, Guid.Empty, userId, draftKind ?? "REPAIR_INTAKE", ct).ConfigureAwait(false);
                }

                return new { ok = true };
            }

            case "queue.list":
            {
                if (_stationStore != null)
                {
                    // A missing or unparseable branch id is passed as null.
                    var branchId = TryParseGuidProperty(payload, "branchId");
                    var rows = await _stationStore.ListQueuedOperationsAsync(branchId, 100, ct).ConfigureAwait(false);
                    // count is the number of rows returned, so it is at most 100 and not the total
                    // queue size.
                    return new
                    {
                        count = rows.Count,
                        items = rows.Select(q => new
                        {
                            operationId = q.OperationId,
                            tenantId = q.TenantId,
                            branchId = q.BranchId,
                            operationType = q.OperationType,
                            status = q.Status,
                            voucherNumber = q.VoucherNumber,
                            summaryAr = q.SummaryAr,
                            createdAtUtc = q.CreatedAtUtc.ToString("O")
                        }).ToArray()
                    };
                }

                // Without a station store, an empty listing is returned rather than an error.
                return new { count = 0, items = Array.Empty<object>() };
            }

            default:
                // Any message name not matched above is passed on with the same payload and
                // cancellation token.
                return await DispatchWorkspaceAndHybridOperationsAsync(messageName, payload, ct).ConfigureAwait(false);
        }
    }
}
