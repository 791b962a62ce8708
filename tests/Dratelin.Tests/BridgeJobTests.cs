/*
 * Drives the station's bridge job groups end to end: each test sends a message name with an
 * anonymous payload through `AskAsync`, then checks the `JsonElement` reply and what the station's
 * stores, lease manager or spool folder hold afterwards. Every test builds its own station and
 * disposes it with `using`, so no state carries between tests. `OpenShiftAsync` logs in the
 * default worker and, unless told otherwise, applies a lease signed with the station's trusted
 * key. Most write jobs (intake, payment, sale) need that lease before they commit. `IntakeAsync`,
 * `Cart` and `SmallWebpBase64` build the repeated payloads, and their fixed values (customer
 * names, prices, quantities) are what the later totals and counts are derived from.
 */
using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Sync;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Rules;
using SkiaSharp;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// The bridge's job groups, each driven through DesktopBridgeDispatcher.HandleIncomingMessageAsync
/// on a station composed as Program.cs and MainWindow compose it; every test checks the replies and
/// what the jobs left in the stores.
/// </summary>
public sealed class BridgeJobTests
{
    /// <summary>
    /// The first test worker, who is the default login. Receipts, login replies and the stored
    /// draft are all checked against this id.
    /// </summary>
    private static readonly Guid Ahmed = BridgeTestStation.Workers[0].UserId;
    /// <summary>
    /// The first catalog part. `Cart` sells it, and a barcode lookup on it is expected to return
    /// part code P-1 with a floor price of 2000.
    /// </summary>
    private static readonly SnapshotPartDto Battery = BridgeTestStation.Parts[0];

    [Fact]
    public async Task Shell_load_shows_the_station_and_preferences_whose_theme_raises_ThemeChanged_and_a_branch_switch_scopes_the_queue()
    {
        // The shift needs a lease, because the intake below has to commit.
        using var station = await OpenShiftAsync();
        string? theme = null;
        // Subscribed before `preferences.save`, so the theme the save raises is captured.
        station.Dispatcher.ThemeChanged += t => theme = t;
        var orderId = await IntakeAsync(station);

        await station.AskAsync("preferences.save", new { input = new { themePreference = "dark", uiDensity = "compact" } });
        var shell = await station.AskAsync("shell.load");

        Assert.Equal("dark", theme);
        // The tuple packs three shell fields into one assertion; the expected branch name and
        // operator name are the test station's seeded values.
        Assert.Equal((station.Snapshot.BranchId, "فرع الاختبار", "أحمد"),
            (shell.GetProperty("branchId").GetGuid(), shell.GetProperty("branchName").GetString(), shell.GetProperty("operatorDisplayName").GetString()));
        Assert.Equal("compact", shell.GetProperty("uiPreferences").GetProperty("uiDensity").GetString());
        Assert.Equal(orderId, Assert.Single(shell.GetProperty("localOrders").EnumerateArray()).GetProperty("orderId").GetGuid());
        Assert.Equal("REPAIR_ORDER_INTAKE", Assert.Single(shell.GetProperty("queuedOperations").EnumerateArray()).GetProperty("operationType").GetString());

        // A branch the station has never seen. The switch should scope the view to it, not move or
        // drop queued work.
        var otherBranch = Guid.NewGuid();
        var switched = await station.AskAsync("context.switchBranch", new { branchId = otherBranch });
        Assert.Equal(otherBranch, switched.GetProperty("branchId").GetGuid());
        Assert.Equal(otherBranch, switched.GetProperty("stations")[0].GetProperty("branchId").GetGuid());
        // The switched view shows no queued operations, while the store still holds the original
        // branch's single intake.
        Assert.Empty(switched.GetProperty("queuedOperations").EnumerateArray());
        Assert.Single(await station.StationStore.ListQueuedOperationsAsync(station.Snapshot.BranchId));
    }

    [Fact]
    public async Task Station_status_diagnostics_and_session_status_report_the_queue_and_enrollment()
    {
        using var station = await OpenShiftAsync();
        await IntakeAsync(station);

        // Both names must report the same host fields; the pending count of 1 comes from the
        // single intake above.
        foreach (var name in new[] { "station.status", "station.diagnostics" })
        {
            var status = await station.AskAsync(name);
            Assert.Equal(("1.0.0", "https://app.dratelin.local", 1, true),
                (status.GetProperty("hostVersion").GetString(), status.GetProperty("trustedOrigin").GetString(),
                 status.GetProperty("pendingQueueCount").GetInt32(), status.GetProperty("canExecuteNewWrites").GetBoolean()));
        }

        var session = await station.AskAsync("station.sessionStatus");
        // The default test station is not enrolled, yet it still accepts and queues local writes.
        Assert.False(session.GetProperty("isEnrolled").GetBoolean());
        Assert.Equal(await station.StationStore.GetQueueCountAsync(), session.GetProperty("pendingQueueCount").GetInt32());
    }

    [Fact]
    public async Task Workers_log_in_switch_and_are_listed_with_their_failed_attempts()
    {
        // Created without `OpenShiftAsync`, so the login outcomes themselves are under test.
        using var station = await BridgeTestStation.CreateAsync();

        // A wrong PIN fails and records one failed attempt; the successful login after it resets
        // the count to zero.
        Assert.False((await station.LoginAsync(pin: "0000")).GetProperty("isLoggedIn").GetBoolean());
        Assert.Equal(1, (await station.StationStore.FindWorkerByUsernameAsync("ahmed"))!.FailedAttempts);
        var login = await station.LoginAsync();
        Assert.Equal((true, Ahmed), (login.GetProperty("isLoggedIn").GetBoolean(), login.GetProperty("userId").GetGuid()));
        Assert.Equal(0, (await station.StationStore.FindWorkerByUsernameAsync("ahmed"))!.FailedAttempts);

        // Switching to the supervisor with her PIN changes both the bridge's current worker and
        // the session manager's active session.
        var switched = await station.AskAsync("worker.switch", new { targetUsername = "mona", targetPin = BridgeTestStation.SupervisorPin });
        Assert.True(switched.GetProperty("succeeded").GetBoolean());
        var current = await station.AskAsync("worker.current");
        Assert.Equal(("mona", "SUPERVISOR"), (current.GetProperty("username").GetString(), current.GetProperty("roleCode").GetString()));
        Assert.Equal("mona", station.SessionManager.ActiveSession!.Username);

        var listed = (await station.AskAsync("worker.list")).EnumerateArray().ToArray();
        // The names are sorted before comparing, so the assertion does not depend on list order.
        Assert.Equal(["ahmed", "mona"], listed.Select(w => w.GetProperty("username").GetString()).Order());
        Assert.All(listed, w => Assert.True(w.GetProperty("hasStationPin").GetBoolean()));
    }

    [Fact]
    public async Task Lease_applies_only_with_the_trusted_key_and_its_status_and_the_time_are_reported()
    {
        using var station = await BridgeTestStation.CreateAsync();
        // A fresh station starts with its lease Locked.
        Assert.Equal(LeaseOperationalStatus.Locked.ToString(), (await station.AskAsync("lease.status")).GetProperty("operationalStatus").GetString());

        // This lease is signed with a newly generated P-256 key rather than the trusted one. It
        // must be refused and must leave no active lease.
        var forged = await station.AskAsync("lease.apply", new { lease = station.SignLease(key: System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256)) });
        Assert.False(forged.GetProperty("success").GetBoolean());
        Assert.Null(station.Leases.ActiveLease);

        var lease = station.SignLease();
        Assert.True((await station.AskAsync("lease.apply", new { lease })).GetProperty("success").GetBoolean());
        Assert.Equal(lease.LeaseId, station.Leases.ActiveLease!.LeaseId);

        var status = await station.AskAsync("lease.status");
        // No cash has been taken yet, so the full 500_000 window remains. Later tests subtract
        // their cash from this same window.
        Assert.Equal((lease.LeaseId, LeaseOperationalStatus.Active.ToString(), 500_000L),
            (status.GetProperty("leaseId").GetGuid(), status.GetProperty("operationalStatus").GetString(), status.GetProperty("remainingCashWindowMinor").GetInt64()));
        Assert.Contains("POS.SALE", status.GetProperty("allowedActions").EnumerateArray().Select(a => a.GetString()));
        var time = await station.AskAsync("time.check");
        // The clock is trusted and no rollback is detected.
        Assert.Equal((true, false), (time.GetProperty("isTimeTrusted").GetBoolean(), time.GetProperty("rollbackDetected").GetBoolean()));
    }

    [Fact]
    public async Task Repair_order_goes_from_intake_to_delivery_and_intake_is_refused_while_the_lease_is_locked()
    {
        // Without a lease, intake is rejected and no local order is written.
        using var station = await OpenShiftAsync(withLease: false);
        var locked = await station.AskAsync("repair.intake", new { customerName = "محمد علي" });
        Assert.Equal("rejected", locked.GetProperty("status").GetString());
        Assert.Empty(await station.StationStore.ListLocalRepairOrdersAsync());

        // The lease is applied directly through the lease manager; after that, the same intake
        // commits.
        Assert.True(await station.Leases.ApplyLeaseAsync(station.SignLease(), default));
        var orderId = await IntakeAsync(station);
        var order = await station.AskAsync("repair.get", new { orderId });
        // REP-ES1E1-0001 is the first repair voucher number on this station.
        Assert.Equal(("REP-ES1E1-0001", "محمد علي", "RECEIVED"),
            (order.GetProperty("orderNumber").GetString(), order.GetProperty("customerName").GetString(), order.GetProperty("workflowStatusCode").GetString()));

        // Update and transition take the same payload; each is saved locally and queued as its own
        // operation.
        foreach (var name in new[] { "repair.update", "repair.transition" })
        {
            Assert.Equal("saved-locally", (await station.AskAsync(name, new { orderId, toStatus = "READY_FOR_PICKUP" })).GetProperty("status").GetString());
        }

        // A cash payment of 15_000 commits with the first receipt voucher number. It must tie the
        // receipt to the order and to Ahmed, and raise the lease's consumed cash by exactly
        // 15_000.
        var payment = await station.AskAsync("repair.receivePayment",
            new { input = new { operationId = Guid.NewGuid(), orderId, branchId = station.Snapshot.BranchId, amountMinor = 15_000, paymentMethod = "CASH" } });
        Assert.Equal(("committed", "REC-ES1E1-0001"), (payment.GetProperty("status").GetString(), payment.GetProperty("voucherNumber").GetString()));
        Assert.Equal("saved-locally", (await station.AskAsync("repair.deliver", new { orderId })).GetProperty("status").GetString());

        var receipt = Assert.Single(await station.StationStore.ListLocalCashReceiptsAsync());
        Assert.Equal((orderId, 15_000L, Ahmed), (receipt.SourceId, receipt.AmountMinor, receipt.WorkerId));
        Assert.Equal(15_000, station.Leases.ActiveLease!.ConsumedCashWindowMinor);
        var queue = await station.AskAsync("queue.list");
        // Five operation types were queued, one per job. They are sorted so insertion order does
        // not matter, and the reply's count must match the store's count.
        Assert.Equal(
            ["REPAIR_ORDER_DELIVER", "REPAIR_ORDER_INTAKE", "REPAIR_ORDER_TRANSITION", "REPAIR_ORDER_UPDATE", "REPAIR_PAYMENT_RECEIVE"],
            queue.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("operationType").GetString()).Order());
        Assert.Equal(await station.StationStore.GetQueueCountAsync(), queue.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Pos_looks_up_and_evaluates_refuses_a_floor_breach_without_a_supervisor_and_records_sales()
    {
        using var station = await OpenShiftAsync();
        var found = Assert.Single((await station.AskAsync("pos.catalog.lookup", new { barcode = Battery.Barcode })).EnumerateArray());
        Assert.Equal(("P-1", 2000L), (found.GetProperty("partCode").GetString(), found.GetProperty("floorPriceMinor").GetInt64()));

        // One battery at 1500 is below its 2000 floor. That gives a shortfall of 500 and a grand
        // total of 1500, so an override is required.
        var evaluation = await station.AskAsync("pos.cart.evaluate", Cart(unitPriceMinor: 1500));
        Assert.Equal((true, 500L, 1500L),
            (evaluation.GetProperty("requiresAnyPriceFloorOverride").GetBoolean(), evaluation.GetProperty("totalOverrideShortfallMinor").GetInt64(), evaluation.GetProperty("grandTotalMinor").GetInt64()));
        // Without supervisor credentials the below-floor sale is refused and nothing is stored.
        Assert.Equal("rejected", (await station.AskAsync("pos.sales.confirm", Cart(unitPriceMinor: 1500))).GetProperty("status").GetString());
        Assert.Empty(await station.StationStore.ListLocalPosSalesAsync(null, null));

        // With the supervisor's username and PIN, the same below-floor cart commits.
        var approved = await station.AskAsync("pos.sales.confirm", Cart(unitPriceMinor: 1500, supervisorUsername: "mona", supervisorPin: BridgeTestStation.SupervisorPin));
        // `Cart()` sells two batteries at list price, 2 × 2500 = 5000. It is the second invoice,
        // hence INV-ES1E1-0002.
        var sale = await station.AskAsync("pos.sales.confirm", Cart());
        Assert.Equal(("committed", "committed"), (approved.GetProperty("status").GetString(), sale.GetProperty("status").GetString()));
        Assert.Equal(("INV-ES1E1-0002", 5000L), (sale.GetProperty("voucherNumber").GetString(), sale.GetProperty("result").GetProperty("grandTotalMinor").GetInt64()));

        var listed = await station.AskAsync("pos.sales.list");
        Assert.Equal(2, listed.GetProperty("totalCount").GetInt32());
        var detail = await station.AskAsync("pos.sales.detail", new { saleId = sale.GetProperty("operationId").GetGuid() });
        Assert.Equal("INV-ES1E1-0002", detail.GetProperty("summary").GetProperty("saleNumber").GetString());
        Assert.Equal(2m, Assert.Single(detail.GetProperty("lines").EnumerateArray()).GetProperty("quantity").GetDecimal());
        // Consumed cash is 1500 from the approved sale plus 5000 from this one, 6500 in total.
        Assert.Equal(6500, station.Leases.ActiveLease!.ConsumedCashWindowMinor);
        Assert.Equal(2, (await station.StationStore.ListQueuedOperationsAsync()).Count(q => q.OperationType == "POS_SALE_CONFIRM"));
    }

    [Fact]
    public async Task Pos_evaluation_keeps_the_floor_of_a_part_listed_after_the_first_500()
    {
        using var station = await OpenShiftAsync();
        // Adds 500 more catalog parts, A-1 to A-500 at price 100, through the change feed with
        // sequence numbers 1 to 500. If evaluation only looked at the first 500 parts it could
        // miss the battery's floor of 2000.
        await station.StationStore.ApplyChangeFeedEntriesAsync(Enumerable.Range(1, 500)
            .Select(n => new StationChangeFeedEntryContract(n, "CatalogPart", Guid.NewGuid(), "Upsert", $$"""{"partCode":"A-{{n}}","sellingPriceMinor":100}""", DateTimeOffset.UtcNow))
            .ToList());

        // The battery is still priced at 1500, so its floor must still be found and the override
        // flagged.
        var evaluation = await station.AskAsync("pos.cart.evaluate", Cart(unitPriceMinor: 1500));

        Assert.True(evaluation.GetProperty("requiresAnyPriceFloorOverride").GetBoolean());
    }

    [Fact]
    public async Task Vouchers_are_allocated_in_sequence_and_a_reprint_is_audited_only_under_a_lease()
    {
        // Voucher allocation is checked without a lease; the reprint further down is checked both
        // without and with one.
        using var station = await OpenShiftAsync(withLease: false);
        var first = await station.AskAsync("voucher.allocate", new { voucherType = "INV" });
        var second = await station.AskAsync("voucher.allocate", new { voucherType = "INV" });
        Assert.Equal(("INV-ES1E1-0001", "INV-ES1E1-0002"), (first.GetProperty("voucherNumber").GetString(), second.GetProperty("voucherNumber").GetString()));
        // Each allocation advances the number by one and reduces the remaining quota by one.
        Assert.Equal(first.GetProperty("remainingQuota").GetInt64() - 1, second.GetProperty("remainingQuota").GetInt64());

        var reprint = new { voucherId = Guid.NewGuid(), voucherNumber = "INV-ES1E1-0001", reason = "نسخة للعميل" };
        // The same reprint request fails without a lease and succeeds once one is applied.
        Assert.False((await station.AskAsync("voucher.reprint", reprint)).GetProperty("success").GetBoolean());
        Assert.True(await station.Leases.ApplyLeaseAsync(station.SignLease(), default));
        Assert.True((await station.AskAsync("voucher.reprint", reprint)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Drafts_are_saved_loaded_and_cleared_for_the_signed_in_worker_only()
    {
        using var station = await OpenShiftAsync(withLease: false);
        const string draft = """{"customer":"محمد"}""";

        await station.AskAsync("draft.save", new { draftKind = "REPAIR_INTAKE", draftJson = draft });
        Assert.Equal(draft, (await station.AskAsync("draft.load", new { draftKind = "REPAIR_INTAKE" })).GetProperty("draftJson").GetString());
        // The store holds the draft under Ahmed's worker id.
        Assert.Equal(draft, await station.StationStore.LoadDraftAsync(Guid.Empty, Guid.Empty, Ahmed, "REPAIR_INTAKE"));

        await station.AskAsync("worker.switch", new { targetUsername = "mona", targetPin = BridgeTestStation.SupervisorPin });
        // After switching to the supervisor, the draft reads back as JSON null, because drafts
        // belong to the worker who saved them.
        Assert.Equal(JsonValueKind.Null, (await station.AskAsync("draft.load", new { draftKind = "REPAIR_INTAKE" })).GetProperty("draftJson").ValueKind);

        // Switching back to Ahmed is needed so that `draft.clear` removes his draft and not the
        // supervisor's.
        await station.AskAsync("worker.switch", new { targetUsername = "ahmed", targetPin = BridgeTestStation.CashierPin });
        await station.AskAsync("draft.clear", new { draftKind = "REPAIR_INTAKE" });
        Assert.Equal(JsonValueKind.Null, (await station.AskAsync("draft.load", new { draftKind = "REPAIR_INTAKE" })).GetProperty("draftJson").ValueKind);
        Assert.Null(await station.StationStore.LoadDraftAsync(Guid.Empty, Guid.Empty, Ahmed, "REPAIR_INTAKE"));
    }

    [Fact]
    public async Task Documents_render_a_stored_order_and_a_qualified_snapshot_but_not_a_pending_one_without_a_lease()
    {
        using var station = await OpenShiftAsync();
        var orderId = await IntakeAsync(station);

        var sample = await station.AskAsync("document.printSample", new { orderId, format = "Thermal80mm" });
        Assert.Equal("committed", sample.GetProperty("status").GetString());
        // The metadata's byte length must equal the length of the last artifact the dispatcher
        // generated.
        Assert.Equal(station.Dispatcher.LastGeneratedPrintMetadata!.ByteLength, station.Dispatcher.LastGeneratedPrintArtifactBytes!.Length);

        // The snapshot reuses the intake's order id as `snapshotId` and its order number as both
        // the document number and the barcode value.
        var request = new { tenantId = station.Snapshot.TenantId, branchId = station.Snapshot.BranchId, snapshotId = orderId, documentNumber = "REP-ES1E1-0001", barcodeValue = "REP-ES1E1-0001" };
        var printed = await station.AskAsync("document.printSnapshot", new { input = request });
        Assert.Equal("committed", printed.GetProperty("status").GetString());
        Assert.True(station.Dispatcher.LastQualifiedSnapshotPrintResult!.PrintedSuccessfully);

        // A snapshot still pending locally, with no valid offline lease, is forbidden rather than
        // printed.
        var pending = await station.AskAsync("document.printSnapshot", new { input = new { request.tenantId, request.branchId, syncStateCode = "PENDING_LOCAL", isOfflineLeaseValid = false } });
        Assert.Equal("forbidden", pending.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Station_enrolls_with_the_cloud_then_stages_an_attachment_syncs_the_queue_and_lists_the_conflict()
    {
        using var station = await BridgeTestStation.CreateAsync(unenrolled: true);
        var tenantId = Guid.NewGuid();
        var branch = new BranchProfileDto(Guid.NewGuid(), tenantId, "RYD", "فرع الرياض", "0500000000", "الرياض", "300000000000003", "SAR", 2, "Asia/Riyadh");
        var code = station.Cloud.IssuePairingCode(branch, BridgeTestStation.Workers, BridgeTestStation.Parts);

        var enrolled = await station.AskAsync("station.enroll",
            new { cloudBaseUrl = BridgeTestStation.CloudUrl, tenantId, pairingCode = code.PairingCode, stationName = "كاشير 1" });
        // The raw reply is passed as the failure message, so a failed enrollment shows its reason.
        Assert.True(enrolled.GetProperty("success").GetBoolean(), enrolled.GetRawText());
        var identity = station.EnrollmentManager.LoadEnrollment()!;
        // The station code is built from the branch code RYD.
        Assert.Equal((identity.StationId, "RYD-ST01"), (enrolled.GetProperty("stationId").GetGuid(), enrolled.GetProperty("stationCode").GetString()));
        Assert.Equal("فرع الرياض", (await station.StationStore.LoadBranchProfileAsync())!.DisplayName);
        Assert.True((await station.AskAsync("station.sessionStatus")).GetProperty("isReadyForOffline").GetBoolean());

        // The lease must be signed for the enrolled identity's station, tenant and branch, not the
        // defaults.
        Assert.True(await station.Leases.ApplyLeaseAsync(station.SignLease(identity.StationId, identity.TenantId, identity.BranchId), default));
        await station.LoginAsync();
        await IntakeAsync(station);
        // Staged for an order the cloud never saw, so the cloud sends it to review.
        var staged = await station.AskAsync("attachment.stage", new { orderId = Guid.NewGuid(), webpBase64 = SmallWebpBase64() });
        Assert.True(staged.GetProperty("accepted").GetBoolean(), staged.GetRawText());
        var stagedOperation = Assert.Single(await station.StationStore.ListQueuedOperationsAsync(), q => q.OperationType == "ATTACHMENT_STAGE");

        // Two operations are processed, the intake and the attachment. The attachment stays
        // queued, because the cloud sent it to review.
        var sync = await station.AskAsync("sync.triggerNow");
        Assert.Equal(2, sync.GetProperty("result").GetProperty("processed").GetInt32());
        Assert.Equal(stagedOperation.OperationId, Assert.Single(await station.StationStore.ListQueuedOperationsAsync()).OperationId);

        // The single conflict has the staged operation's id and type NeedsReview.
        var conflict = Assert.Single((await station.AskAsync("sync.conflicts.list")).EnumerateArray());
        Assert.Equal((stagedOperation.OperationId, "NeedsReview"), (conflict.GetProperty("id").GetGuid(), conflict.GetProperty("type").GetString()));
    }

    [Fact]
    public async Task Dashboard_and_inventory_overviews_add_up_the_local_records()
    {
        using var station = await OpenShiftAsync();
        var orderId = await IntakeAsync(station);
        await station.AskAsync("pos.sales.confirm", Cart());

        var dashboard = await station.AskAsync("dashboard.overview");
        // One active repair, today's sales of 5000 from the two-battery cart, and the new order
        // first among the recent orders.
        Assert.Equal((1, 5000L, orderId), (dashboard.GetProperty("activeRepairs").GetInt32(), dashboard.GetProperty("salesTodayMinor").GetInt64(),
            dashboard.GetProperty("recentOrders")[0].GetProperty("orderId").GetGuid()));
        // The queue is not empty, so the first alert is the pending-sync one.
        Assert.Equal("local-sync-pending", dashboard.GetProperty("alerts")[0].GetProperty("id").GetString());

        var inventory = await station.AskAsync("inventory.overview");
        var parts = await station.StationStore.ListCatalogPartsAsync();
        // The expected inventory figures are recomputed from the store: low stock means 2 or fewer
        // on hand, and stock value is the sum of price × quantity.
        Assert.Equal((parts.Count, parts.Count(p => p.QuantityOnHand <= 2), parts.Sum(p => p.SellingPriceMinor * p.QuantityOnHand)),
            (inventory.GetProperty("totalCount").GetInt32(), inventory.GetProperty("lowStockCount").GetInt32(), inventory.GetProperty("stockValueMinor").GetInt64()));
    }

    [Fact]
    public async Task Admin_reads_answer_every_name_from_the_station_or_mark_it_held_only_in_the_cloud()
    {
        using var station = await OpenShiftAsync();
        var orderId = await IntakeAsync(station);
        await station.AskAsync("repair.receivePayment",
            new { input = new { operationId = Guid.NewGuid(), orderId, branchId = station.Snapshot.BranchId, amountMinor = 15_000, paymentMethod = "CASH" } });
        await station.AskAsync("pos.sales.confirm", Cart(customerName: "محمد"));

        // These names have no local data. Each must answer with `heldOnlyInCloud` set and an empty
        // item list.
        string[] cloudOnly = ["cash.boxes.list", "cash.shifts.list", "cash.transfers.list", "cash.receivables.list", "purchasing.overview", "purchasing.suppliers.list", "purchasing.purchases.list"];
        foreach (var name in cloudOnly)
        {
            var reply = await station.AskAsync(name);
            Assert.True(reply.GetProperty("heldOnlyInCloud").GetBoolean(), name);
            Assert.Empty(reply.GetProperty("items").EnumerateArray());
        }

        // Counts the array under the given property, `items` by default.
        int Count(JsonElement reply, string list = "items") => reply.GetProperty(list).GetArrayLength();
        // Two customers exist: محمد علي from the intake and محمد from the sale. Page 2 with size 1
        // therefore holds one of the two.
        Assert.Equal(2, Count(await station.AskAsync("crm.customers.list")));
        var page = await station.AskAsync("crm.customers.paged", new { page = 2, pageSize = 1 });
        Assert.Equal((2, 1), (page.GetProperty("totalCount").GetInt32(), Count(page)));
        Assert.Equal(2, Count(await station.AskAsync("crm.customers.duplicates")));
        Assert.Equal(1, Count(await station.AskAsync("crm.devices.list")));
        Assert.Equal(0, Count(await station.AskAsync("crm.catalog.snapshot"), "models"));
        Assert.Equal(2, Count(await station.AskAsync("repairs.parts.list")));
        Assert.Equal("BR1", (await station.AskAsync("org.branches.list")).GetProperty("items")[0].GetProperty("branchCode").GetString());
        var supervisor = Assert.Single((await station.AskAsync("approvals.supervisors.list")).GetProperty("items").EnumerateArray());
        Assert.Equal(BridgeTestStation.Workers[1].UserId, supervisor.GetProperty("userId").GetGuid());
        Assert.Equal(0, Count(await station.AskAsync("repairs.quotes.list")));
        Assert.Equal(15_000, (await station.AskAsync("repairs.receipts.list", new { orderId })).GetProperty("items")[0].GetProperty("amountMinor").GetInt64());
        Assert.Equal(1, Count(await station.AskAsync("cash.journal.dashboard"), "pendingOfflineItems"));
        Assert.Equal(15_000, (await station.AskAsync("cash.ledger.view")).GetProperty("pendingLocalInboundMinor").GetInt64());
        var search = await station.AskAsync("search.global", new { query = "محمد" });
        // The query matches the intake's order, the sale, and both customers, since both names
        // contain it.
        Assert.Equal((1, 1, 2), (Count(search, "orders"), Count(search, "sales"), Count(search, "customers")));
    }

    [Fact]
    public async Task Printer_jobs_reach_the_mapped_printers_and_an_unknown_printer_fails()
    {
        // Each run gets a unique spool folder, deleted in `finally` even when an assertion fails.
        var spool = Path.Combine(Path.GetTempPath(), "dratelin-spool-" + Guid.NewGuid().ToString("N"));
        var printer = new Dratelin.Stubs.PrinterStandIn.FolderPrinterSpoolerStandIn(spool, ["Receipt-80", "Label-203", "Office-A4"]);
        using var station = await BridgeTestStation.CreateAsync(printer: printer);
        try
        {
            // Logs in as the supervisor directly; this test applies no lease.
            await station.LoginAsync("mona", BridgeTestStation.SupervisorPin);
            var listed = await station.AskAsync("printer.list");
            Assert.Equal(3, listed.GetProperty("printers").GetArrayLength());

            await station.AskAsync("printer.saveMapping", new { receiptPrinterName = "Receipt-80", labelPrinterName = "Label-203", a4PrinterName = "Office-A4", paperWidthMm = 80 });
            Assert.Equal("Label-203", (await station.StationStore.LoadPrinterMappingAsync())!.LabelPrinterName);
            Assert.Equal("Office-A4", (await station.AskAsync("printer.getMapping")).GetProperty("mapping").GetProperty("a4PrinterName").GetString());

            // Five jobs are sent in order, and each one must report success.
            foreach (var (name, payload) in new (string, object)[]
            {
                ("printer.kickDrawer", new { }),
                ("printer.printLabel", new { barcodeValue = "RO-2611-0042", line1 = "أحمد" }),
                ("printer.printDocument", new { document = new { documentNumber = "INV-0042", totalAmountMinor = 12550 } }),
                ("printer.testPage", new { kind = "receipt" }),
                ("printer.testPage", new { kind = "a4" }),
            })
            {
                var reply = await station.AskAsync(name, payload);
                Assert.True(reply.GetProperty("success").GetBoolean(), name + " " + reply.GetRawText());
            }

            // Each job writes one file. Its name starts with the job's position, so "1-*" is the
            // drawer kick and "5-*" is the A4 test page.
            var jobs = Directory.GetFiles(spool).Select(Path.GetFileName).Order().ToArray();
            Assert.Equal(5, jobs.Length);
            // The drawer-kick job contains exactly the kick bytes and nothing else.
            Assert.Equal(EscPosArabicRasterRenderer.CreateCashDrawerKickBytes(), File.ReadAllBytes(Directory.GetFiles(spool, "1-*").Single()));
            // The A4 test page is a PDF, checked by its first four bytes.
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Directory.GetFiles(spool, "5-*").Single()), 0, 4));

            // Mapping the receipt role to a printer the spooler lacks makes the kick fail, and no
            // spool file is written.
            await station.AskAsync("printer.saveMapping", new { receiptPrinterName = "Missing-Printer" });
            Assert.False((await station.AskAsync("printer.kickDrawer")).GetProperty("success").GetBoolean());
            Assert.Equal(5, Directory.GetFiles(spool).Length);

            // A first print that fails is retried as the original, not as a reprint.
            Assert.False((await station.AskAsync("printer.printDocument", new { documentNumber = "INV-0043" })).GetProperty("success").GetBoolean());
            await station.AskAsync("printer.saveMapping", new { receiptPrinterName = "Receipt-80" });
            var retried = await station.AskAsync("printer.printDocument", new { documentNumber = "INV-0043" });
            // The retry succeeds with a reprint count of 0, and `permitted` comes back false.
            Assert.Equal((true, false, 0), (retried.GetProperty("success").GetBoolean(), retried.GetProperty("permitted").GetBoolean(), retried.GetProperty("reprintCount").GetInt32()));
        }
        finally
        {
            Directory.Delete(spool, recursive: true);
        }
    }

    /// <summary>
    /// Logs in the default worker and asserts it worked, then optionally applies a lease signed
    /// with the trusted key. The caller owns and disposes the returned station.
    /// </summary>
    private static async Task<BridgeTestStation> OpenShiftAsync(bool withLease = true)
    {
        var station = await BridgeTestStation.CreateAsync();
        Assert.True((await station.LoginAsync()).GetProperty("isLoggedIn").GetBoolean());
        if (withLease)
        {
            Assert.True(await station.Leases.ApplyLeaseAsync(station.SignLease(), default));
        }

        return station;
    }

    /// <summary>
    /// Creates a repair order with fixed customer details and returns its id. It asserts the intake
    /// committed, which needs an active lease.
    /// </summary>
    private static async Task<Guid> IntakeAsync(BridgeTestStation station)
    {
        var intake = await station.AskAsync("repair.intake", new { customerName = "محمد علي", customerPhone = "01012345678", problemDescription = "الشاشة لا تعمل" });
        Assert.Equal("committed", intake.GetProperty("status").GetString());
        return intake.GetProperty("result").GetProperty("orderId").GetGuid();
    }

    /// <summary>Two batteries (list price 2500, floor 2000), or one at the given price.</summary>
    private static object Cart(long? unitPriceMinor = null, string? supervisorUsername = null, string? supervisorPin = null, string customerName = "سارة")
    {
        // With a price, the line is one battery at that price, to test floors. Without one, it is
        // two batteries at list price, 5000 in total.
        object line = unitPriceMinor is { } price
            ? new { partId = Battery.PartId, quantity = 1, unitPriceMinor = price }
            : new { partId = Battery.PartId, quantity = 2 };
        // The supervisor fields stay null unless given, which is how the unapproved sale is built.
        return new { supervisorUsername, supervisorPin, input = new { lines = new[] { line }, customerName, customerPhone = "01012345678", paymentMethod = "CASH" } };
    }

    private static string SmallWebpBase64()
    {
        // A 32×32 bitmap filled with one colour, encoded as WebP at quality 80, gives a small
        // image that is valid for staging.
        using var bitmap = new SKBitmap(32, 32);
        bitmap.Erase(SKColors.Teal);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Webp, 80);
        return Convert.ToBase64String(data.ToArray());
    }
}
