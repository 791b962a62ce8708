/*
 * Keeps an encrypted SQLite file of offline repair payments and POS sales, each written under a
 * station lease and queued for later upload. A write first checks the lease in memory, then takes
 * the gate and opens one transaction in which it checks for a duplicate operation id, sums cash
 * and stock already used since the lease was issued, validates with the rules library, issues a
 * station voucher number and writes the record plus its queue row. Any early return disposes the
 * transaction uncommitted, so the voucher counter bump and partial rows roll back with it. The
 * upload side lists pending queue rows and stored receipts, and records each server outcome by
 * upserting a receipt and deleting or re-marking the queue row in one transaction. InitializeAsync
 * must run first so the tables exist.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Rules;
using Microsoft.Data.Sqlite;

namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// Offline operations queue in its own encrypted operations.db. A repair payment or a sale made
/// under a lease is checked against that lease, given a station voucher number and queued for
/// sync in one transaction, so a refused or failed write leaves no voucher, record or queue row
/// behind. Queue and receipt tables have the shapes EncryptedLocalStationStore uses.
/// </summary>
public sealed class LocalOperationStore : IDisposable
{
    /// <summary>
    /// One connection, one caller at a time. SemaphoreSlim is not reentrant, so code holding the
    /// gate never calls another public member.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// serialize request payloads, which are then hashed, and read back dependencies_json, so
    /// changing them changes the stored payload text and its hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lease action codes these operations need, the first codes the bridge checks for them.
    /// </summary>
    private const string RepairPaymentActionCode = "REP.RECEIVE_PAYMENT";
    private const string SaleActionCode = "POS.SALE";

    /// <summary>
    /// Each branch+station+epoch gets the default reserved range of StationVoucherSequenceState.
    /// </summary>
    private const long VoucherRangeStart = 1;
    /// <summary>
    /// With a start of 1, a branch+station+epoch that has no row yet is read as last issued 0 (one
    /// below the start), so its first allocation begins from the bottom of the range.
    /// </summary>
    private const long VoucherRangeEnd = 99_999;

    /// <summary>
    /// Resolved once against the current directory at construction, so a later change of working
    /// directory does not move the database.
    /// </summary>
    private readonly string _databaseFilePath;
    private readonly byte[] _sqlCipherKey;
    /// <summary>
    /// Opened lazily by EnsureOpenConnection and reused while its State is Open; every member
    /// reaches it only while holding _gate.
    /// </summary>
    private SqliteConnection? _activeConnection;
    /// <summary>
    /// Set by Dispose; EnsureOpenConnection checks it so no member reopens the file after the key
    /// has been wiped.
    /// </summary>
    private bool _disposed;

    public LocalOperationStore(string databaseFilePath, ReadOnlySpan<byte> sqlCipherKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        // Any other key length is refused here, before any file or connection is touched.
        if (sqlCipherKey.Length != 32)
        {
            throw new ArgumentException("SQLCipher key must be exactly 32 bytes.", nameof(sqlCipherKey));
        }

        _databaseFilePath = Path.GetFullPath(databaseFilePath);
        // Copied so Dispose can wipe it without touching the caller's buffer.
        _sqlCipherKey = sqlCipherKey.ToArray();
    }

    /// <summary>
    /// Creates the folder and every table if missing; IF NOT EXISTS makes repeated calls harmless,
    /// and any other member called before this fails on missing tables.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // GetDirectoryName gives null or empty for a root or bare name, in which case there is
            // no folder to create.
            var dir = Path.GetDirectoryName(_databaseFilePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Opening here also keys the file, so a wrong key surfaces at initialization rather
            // than on the first payment or sale.
            var conn = EnsureOpenConnection();
            await using var cmd = conn.CreateCommand();
            // Money is kept as integer minor units and sale quantity as REAL; voucher counters are
            // keyed per branch+station+epoch with the branch's display number repeated on each
            // row; sale items reference their sale, which is enforced because the connection turns
            // foreign_keys on.
            cmd.CommandText = """
    CREATE TABLE IF NOT EXISTS local_voucher_sequences (
        branch_id TEXT NOT NULL,
        branch_number INTEGER NOT NULL,
        station_number INTEGER NOT NULL,
        station_epoch INTEGER NOT NULL,
        last_issued_sequence INTEGER NOT NULL,
        PRIMARY KEY (branch_id, station_number, station_epoch)
    );

    CREATE TABLE IF NOT EXISTS local_pos_sales (
        sale_id TEXT PRIMARY KEY,
        sale_number TEXT NOT NULL UNIQUE,
        tenant_id TEXT NOT NULL,
        branch_id TEXT NOT NULL,
        worker_id TEXT NOT NULL,
        customer_name TEXT NULL,
        customer_phone TEXT NULL,
        total_amount_minor INTEGER NOT NULL,
        payment_method TEXT NOT NULL,
        created_at_utc TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_sale_items (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        sale_id TEXT NOT NULL,
        part_id TEXT NOT NULL,
        part_code TEXT NOT NULL,
        part_name_ar TEXT NOT NULL,
        quantity REAL NOT NULL,
        unit_price_minor INTEGER NOT NULL,
        total_price_minor INTEGER NOT NULL,
        serial_number TEXT NULL,
        FOREIGN KEY (sale_id) REFERENCES local_pos_sales(sale_id)
    );

    CREATE TABLE IF NOT EXISTS local_cash_receipts (
        receipt_id TEXT PRIMARY KEY,
        receipt_number TEXT NOT NULL UNIQUE,
        tenant_id TEXT NOT NULL,
        branch_id TEXT NOT NULL,
        worker_id TEXT NOT NULL,
        source_type TEXT NOT NULL,
        source_id TEXT NOT NULL,
        amount_minor INTEGER NOT NULL,
        payment_method TEXT NOT NULL,
        created_at_utc TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_sync_queue (
        operation_id TEXT PRIMARY KEY,
        entity_id TEXT NOT NULL,
        operation_type TEXT NOT NULL,
        base_version INTEGER NOT NULL,
        lease_id TEXT NOT NULL,
        policy_version INTEGER NOT NULL,
        occurred_at_utc TEXT NOT NULL,
        tenant_id TEXT NOT NULL,
        branch_id TEXT NOT NULL,
        station_id TEXT NOT NULL,
        worker_id TEXT NOT NULL,
        dependencies_json TEXT NOT NULL,
        payload_json TEXT NOT NULL,
        payload_hash TEXT NOT NULL,
        status TEXT NOT NULL,
        voucher_number TEXT NOT NULL,
        summary_ar TEXT NOT NULL,
        created_at_utc TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_sync_receipts (
        operation_id TEXT PRIMARY KEY,
        status TEXT NOT NULL,
        result_ref TEXT NULL,
        response_snapshot_json TEXT NOT NULL,
        message_ar TEXT NOT NULL,
        conflict_id TEXT NULL,
        acknowledged_at_utc TEXT NOT NULL
    );
    """;
            // Microsoft.Data.Sqlite runs each statement in the text in turn, so one call creates
            // all six tables.
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed open or DDL error does not leave the gate held and
            // block every later call.
            _gate.Release();
        }
    }

    /// <summary>
    /// Records a payment against a repair order as a cash receipt with a voucher number and
    /// queues it. operations.db holds no order totals (the order lives in the station store and
    /// the cloud), so the order balance is left to the server on sync and reported as 0; the
    /// payment itself must be positive and within the lease's per-operation and window caps.
    /// </summary>
    public async Task<DesktopReceivePaymentResultContract> ExecuteRepairPaymentAsync(
        DesktopReceivePaymentRequestContract request,
        LocalLeaseRecord lease,
        Guid userId,
        DateTimeOffset trustedUtcNow,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(lease);
        // A caller-supplied id lets a retry of the same request be found by FindQueuedVoucherAsync
        // below; an empty id gets a fresh one, so such a request is never seen as a repeat.
        var operationId = request.OperationId == Guid.Empty ? Guid.NewGuid() : request.OperationId;
        // Every refusal echoes the requested amount with an empty receipt id, an empty voucher and
        // zeros for balance and remaining caps.
        DesktopReceivePaymentResultContract Refused(string messageAr)
            => new(false, Guid.Empty, operationId, string.Empty, request.AmountMinor, 0L, 0L, 0L, messageAr);

        // The lease check uses only the lease record and the given time, so it runs before the
        // gate and a refused lease never waits on other writers.
        var leaseRefusal = CheckLeaseAction(lease, RepairPaymentActionCode, trustedUtcNow);
        if (leaseRefusal is not null)
        {
            return Refused(leaseRefusal);
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureOpenConnection();
            // Every return before CommitAsync disposes this transaction uncommitted, which rolls
            // back the voucher counter update and any rows already inserted.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // Only the queue is searched, so a repeated id is caught while its row is still queued
            // or marked; once an Accepted outcome deletes the row the id is no longer found here.
            var existingVoucher = await FindQueuedVoucherAsync(conn, tx, operationId, ct).ConfigureAwait(false);
            if (existingVoucher is not null)
            {
                return Refused($"هذه العملية مسجلة مسبقاً برقم السند {existingVoucher}.");
            }

            // Read inside the transaction and under the gate, so no other write of this store can
            // add cash between this sum and the insert below.
            var consumedCash = await ConsumedCashAsync(conn, tx, lease, ct).ConfigureAwait(false);

            if (!LocalOperationRules.ValidateRepairPayment(
                    request.AmountMinor,
                    long.MaxValue, // the order's balance is not held here
                    lease.MaxCashPerOrderMinor,
                    consumedCash,
                    lease.MaxCashWindowMinor,
                    out var paymentError))
            {
                // The fallback text is used when the rules refuse without giving a message.
                return Refused(paymentError ?? "تعذر قبول الدفعة ضمن حدود تفويض المحطة.");
            }

            // Allocated only after every check passes, so a refused payment neither uses a number
            // nor changes the counter row.
            var voucherNumber = await AllocateVoucherNumberAsync(conn, tx, lease, ct).ConfigureAwait(false);
            if (voucherNumber is null)
            {
                return Refused(VoucherUnavailableMessageAr);
            }

            // Earlier payments on this order from this store are reported against its per-order cap.
            long paidForOrder;
            // Summed over every receipt this store holds for the order, not limited to the lease's
            // issue time, and read before the insert so the new amount is added in the result.
            // Example: cap 500000, earlier 120000, this payment 80000 gives 300000 remaining.
            await using (var paidCmd = conn.CreateCommand())
            {
                paidCmd.Transaction = tx;
                paidCmd.CommandText = "SELECT COALESCE(SUM(amount_minor), 0) FROM local_cash_receipts WHERE source_id = $oid;";
                paidCmd.Parameters.AddWithValue("$oid", request.OrderId.ToString());
                // SQLite returns the integer SUM as a 64-bit value, converted with the invariant
                // culture.
                paidForOrder = Convert.ToInt64(await paidCmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
            }

            var receiptId = Guid.NewGuid();
            // Round-trip "O" text of a UTC time ends in +00:00, so these strings compare in time
            // order, which the since-issue sums and the ordered listings rely on.
            var nowText = trustedUtcNow.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // source_type is fixed to REPAIR_ORDER and source_id holds the order id, which is
                // what the per-order sum above matches on.
                cmd.CommandText = """
    INSERT INTO local_cash_receipts (receipt_id, receipt_number, tenant_id, branch_id, worker_id, source_type, source_id, amount_minor, payment_method, created_at_utc)
    VALUES ($rid, $rnum, $tid, $bid, $wid, 'REPAIR_ORDER', $sid, $amt, $pm, $now);
    """;
                cmd.Parameters.AddWithValue("$rid", receiptId.ToString());
                cmd.Parameters.AddWithValue("$rnum", voucherNumber);
                cmd.Parameters.AddWithValue("$tid", lease.TenantId.ToString());
                cmd.Parameters.AddWithValue("$bid", lease.BranchId.ToString());
                cmd.Parameters.AddWithValue("$wid", userId.ToString());
                cmd.Parameters.AddWithValue("$sid", request.OrderId.ToString());
                cmd.Parameters.AddWithValue("$amt", request.AmountMinor);
                cmd.Parameters.AddWithValue("$pm", request.PaymentMethod);
                cmd.Parameters.AddWithValue("$now", nowText);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The order id is the queued entity and the whole request, serialized with
            // JsonOptions, is the payload whose hash EnqueueAsync stores.
            await EnqueueAsync(
                conn, tx, operationId, request.OrderId, "REPAIR_PAYMENT_RECEIVE", lease, userId,
                JsonSerializer.Serialize(request, JsonOptions),
                voucherNumber,
                $"تحصيل دفعة صيانة بقيمة {request.AmountMinor} لسند {voucherNumber}",
                nowText,
                ct).ConfigureAwait(false);

            // The receipt, the voucher counter and the queue row become visible together or not at
            // all.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The order balance is reported as 0 because this store does not hold order totals;
            // the two remaining figures come from RemainingUnderCap, which gives long.MaxValue
            // when the cap is zero or less.
            return new DesktopReceivePaymentResultContract(
                true,
                receiptId,
                operationId,
                voucherNumber,
                request.AmountMinor,
                0L,
                RemainingUnderCap(lease.MaxCashPerOrderMinor, paidForOrder + request.AmountMinor),
                RemainingUnderCap(lease.MaxCashWindowMinor, consumedCash + request.AmountMinor),
                "تم تسجيل سند القبض محلياً بنجاح وحفظه في طابور المزامنة.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records a cash sale with its lines and a voucher number and queues it. Each line is checked
    /// with LocalOperationRules.ValidateLocalSale against the stock the lease still allocates (the
    /// lease's allocation less what this store sold since the lease was issued), then the sale
    /// total against the lease's cash caps.
    /// </summary>
    public async Task<DesktopCreateSaleResultContract> ExecuteSaleAsync(
        DesktopCreateSaleRequestContract request,
        LocalLeaseRecord lease,
        Guid userId,
        DateTimeOffset trustedUtcNow,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(lease);
        var operationId = request.OperationId == Guid.Empty ? Guid.NewGuid() : request.OperationId;
        DesktopCreateSaleResultContract Refused(string messageAr)
            => new(false, Guid.Empty, operationId, string.Empty, request.TotalAmountMinor, 0m, 0L, messageAr);

        // An empty or missing cart is refused before the lease check and without touching the gate
        // or database.
        if (request.Items is null || request.Items.Count == 0)
        {
            return Refused("سلة المبيعات فارغة أو غير صالحة.");
        }

        var leaseRefusal = CheckLeaseAction(lease, SaleActionCode, trustedUtcNow);
        if (leaseRefusal is not null)
        {
            return Refused(leaseRefusal);
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureOpenConnection();
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            var existingVoucher = await FindQueuedVoucherAsync(conn, tx, operationId, ct).ConfigureAwait(false);
            if (existingVoucher is not null)
            {
                return Refused($"هذه العملية مسجلة مسبقاً برقم الفاتورة {existingVoucher}.");
            }

            var consumedCash = await ConsumedCashAsync(conn, tx, lease, ct).ConfigureAwait(false);
            // Sold quantity is summed over every part sold in the branch since the lease was
            // issued, not per part. Example: an allocation of 50 with 12 already sold leaves 38
            // for this cart.
            var remainingStock = lease.AllocatedStockQuantity - await ScalarAsync(conn, tx, """
    SELECT COALESCE(SUM(i.quantity), 0) FROM local_sale_items i
    JOIN local_pos_sales s ON s.sale_id = i.sale_id
    WHERE s.branch_id = $bid AND s.created_at_utc >= $since;
    """, lease, ct).ConfigureAwait(false);

            // Lines are checked against a running remainder, so they share the allocation: with 10
            // remaining and lines of 6 and 5, the second line is checked against 4. consumedCash
            // is not advanced between lines.
            foreach (var item in request.Items)
            {
                // The request carries no price floor, so none is applied here.
                if (!LocalOperationRules.ValidateLocalSale(
                        item.Quantity,
                        remainingStock,
                        item.UnitPriceMinor,
                        0L,
                        request.PaymentMethod,
                        consumedCash,
                        lease.MaxCashPerOrderMinor,
                        lease.MaxCashWindowMinor,
                        out var lineError))
                {
                    return Refused(lineError ?? "تعذر قبول بند البيع ضمن حدود تفويض المحطة.");
                }

                remainingStock -= item.Quantity;
            }

            // The whole sale total is then checked once against the lease's per-order and window
            // caps, using the cash consumed before this sale.
            if (!LeaseAndQuotaRules.ValidateCashLimits(
                    request.TotalAmountMinor,
                    consumedCash,
                    lease.MaxCashPerOrderMinor,
                    lease.MaxCashWindowMinor,
                    out var cashError))
            {
                return Refused(cashError ?? "تم تجاوز الحد الأقصى للمبيعات النقدية في عقد المحطة.");
            }

            // Taken only after all line and cash checks pass, so a refused sale uses no number.
            var voucherNumber = await AllocateVoucherNumberAsync(conn, tx, lease, ct).ConfigureAwait(false);
            if (voucherNumber is null)
            {
                return Refused(VoucherUnavailableMessageAr);
            }

            var saleId = Guid.NewGuid();
            var nowText = trustedUtcNow.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
    INSERT INTO local_pos_sales (sale_id, sale_number, tenant_id, branch_id, worker_id, customer_name, customer_phone, total_amount_minor, payment_method, created_at_utc)
    VALUES ($sid, $snum, $tid, $bid, $wid, $cname, $cphone, $tot, $pm, $now);
    """;
                cmd.Parameters.AddWithValue("$sid", saleId.ToString());
                cmd.Parameters.AddWithValue("$snum", voucherNumber);
                cmd.Parameters.AddWithValue("$tid", lease.TenantId.ToString());
                cmd.Parameters.AddWithValue("$bid", lease.BranchId.ToString());
                cmd.Parameters.AddWithValue("$wid", userId.ToString());
                // A missing customer name or phone is written as SQL NULL; both columns allow it.
                cmd.Parameters.AddWithValue("$cname", request.CustomerName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$cphone", request.CustomerPhone ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$tot", request.TotalAmountMinor);
                cmd.Parameters.AddWithValue("$pm", request.PaymentMethod);
                cmd.Parameters.AddWithValue("$now", nowText);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The sale row is inserted first because, with foreign_keys on, each item row must
            // reference an existing sale_id in the same transaction.
            foreach (var line in request.Items.Select(i => new LocalPosSaleLineInput(
                         i.PartId, i.PartCode, i.PartNameAr, i.Quantity, i.UnitPriceMinor, i.TotalPriceMinor, i.SerialNumber!)))
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
    INSERT INTO local_sale_items (sale_id, part_id, part_code, part_name_ar, quantity, unit_price_minor, total_price_minor, serial_number)
    VALUES ($sid, $pid, $pcode, $pname, $qty, $unit, $tot, $sn);
    """;
                cmd.Parameters.AddWithValue("$sid", saleId.ToString());
                cmd.Parameters.AddWithValue("$pid", line.PartId.ToString());
                cmd.Parameters.AddWithValue("$pcode", line.PartCode);
                cmd.Parameters.AddWithValue("$pname", line.PartNameAr);
                // Quantity is stored as a double because the column is REAL, so a decimal quantity
                // may come back with binary rounding when summed.
                cmd.Parameters.AddWithValue("$qty", (double)line.Quantity);
                cmd.Parameters.AddWithValue("$unit", line.UnitPriceMinor);
                cmd.Parameters.AddWithValue("$tot", line.TotalPriceMinor);
                cmd.Parameters.AddWithValue("$sn", line.SerialNumber ?? (object)DBNull.Value);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The new sale id, not the request, identifies the queued entity; the summary carries
            // the voucher number.
            await EnqueueAsync(
                conn, tx, operationId, saleId, "POS_SALE_CONFIRM", lease, userId,
                JsonSerializer.Serialize(request, JsonOptions),
                voucherNumber,
                "فاتورة مبيعات مباشرة رقم " + voucherNumber,
                nowText,
                ct).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
            // remainingStock has every line of this cart already deducted; only the window
            // remaining is reported for cash.
            return new DesktopCreateSaleResultContract(
                true,
                saleId,
                operationId,
                voucherNumber,
                request.TotalAmountMinor,
                remainingStock,
                RemainingUnderCap(lease.MaxCashWindowMinor, consumedCash + request.TotalAmountMinor),
                "تم تسجيل فاتورة البيع محلياً بنجاح وحفظها في طابور المزامنة.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Lists stored server acknowledgements, newest first, as EncryptedLocalStationStore does.
    /// </summary>
    public async Task<IReadOnlyList<LocalSyncReceiptContract>> ListLocalReceiptsAsync(CancellationToken ct = default)
    {
        // Reading also goes through the gate because the single connection is shared with writers.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureOpenConnection();
            await using var cmd = conn.CreateCommand();
            // acknowledged_at_utc is round-trip UTC text, so ordering it as text gives newest
            // first; only the latest 200 are returned.
            cmd.CommandText = """
    SELECT operation_id, status, result_ref, response_snapshot_json, message_ar, conflict_id, acknowledged_at_utc
    FROM local_sync_receipts ORDER BY acknowledged_at_utc DESC LIMIT 200;
    """;

            var list = new List<LocalSyncReceiptContract>();
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // result_ref and conflict_id may be NULL and map to null; every other column is
                // required by the schema.
                list.Add(new LocalSyncReceiptContract(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5)),
                    DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture)));
            }

            return list;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Lists the operations still to upload for a branch (all branches for Guid.Empty), oldest
    /// first; rows the server has already judged are left out, as in the station store.
    /// </summary>
    public async Task<IReadOnlyList<DesktopLocalOperationContract>> ListLocalQueueAsync(Guid branchId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureOpenConnection();
            await using var cmd = conn.CreateCommand();
            // Only rows whose status is outside the four judged outcomes are listed, so a row left
            // Pending or marked with any other outcome comes back for upload again.
            cmd.CommandText = """
    SELECT operation_id, operation_type, entity_id, base_version, lease_id, policy_version,
           occurred_at_utc, tenant_id, branch_id, station_id, worker_id, dependencies_json,
           payload_json, payload_hash, status, voucher_number, summary_ar
    FROM local_sync_queue
    WHERE ($all = 1 OR branch_id = $bid)
      AND status NOT IN ('NeedsReview', 'BlockedByParentReview', 'Rejected', 'Accepted')
    ORDER BY created_at_utc ASC;
    """;
            // A flag of 1 makes the branch filter irrelevant; the branch parameter is still bound
            // so the statement always has both values.
            cmd.Parameters.AddWithValue("$all", branchId == Guid.Empty ? 1 : 0);
            cmd.Parameters.AddWithValue("$bid", branchId.ToString());

            var list = new List<DesktopLocalOperationContract>();
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Rows written by this store always hold '[]' dependencies; a JSON null there
                // reads as an empty list.
                list.Add(new DesktopLocalOperationContract(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    Guid.Parse(reader.GetString(2)),
                    reader.GetInt64(3),
                    Guid.Parse(reader.GetString(4)),
                    reader.GetInt64(5),
                    DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                    Guid.Parse(reader.GetString(7)),
                    Guid.Parse(reader.GetString(8)),
                    Guid.Parse(reader.GetString(9)),
                    Guid.Parse(reader.GetString(10)),
                    JsonSerializer.Deserialize<IReadOnlyList<Guid>>(reader.GetString(11), JsonOptions) ?? Array.Empty<Guid>(),
                    reader.GetString(12),
                    reader.GetString(13),
                    reader.GetString(14),
                    reader.GetString(15),
                    reader.GetString(16)));
            }

            return list;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores the server's outcome for an operation and, in the same transaction, removes an
    /// accepted operation from the queue or marks any other outcome on its row.
    /// </summary>
    public async Task SaveReceiptAndAcknowledgeQueueItemAsync(
        Guid operationId,
        string outcomeStatus,
        string? resultRef,
        string snapshotJson,
        string messageAr,
        Guid? conflictId = null,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureOpenConnection();
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // The upsert lets a second outcome for the same operation replace the first instead of
            // failing on the primary key.
            await using (var insCmd = conn.CreateCommand())
            {
                insCmd.Transaction = tx;
                insCmd.CommandText = """
    INSERT INTO local_sync_receipts (operation_id, status, result_ref, response_snapshot_json, message_ar, conflict_id, acknowledged_at_utc)
    VALUES ($opId, $status, $resultRef, $snap, $msg, $conflictId, $now)
    ON CONFLICT(operation_id) DO UPDATE SET
        status = excluded.status,
        result_ref = excluded.result_ref,
        response_snapshot_json = excluded.response_snapshot_json,
        message_ar = excluded.message_ar,
        conflict_id = excluded.conflict_id,
        acknowledged_at_utc = excluded.acknowledged_at_utc;
    """;
                insCmd.Parameters.AddWithValue("$opId", operationId.ToString());
                insCmd.Parameters.AddWithValue("$status", outcomeStatus.Trim());
                insCmd.Parameters.AddWithValue("$resultRef", resultRef ?? (object)DBNull.Value);
                // A null snapshot is stored as an empty JSON object because the column is NOT
                // NULL.
                insCmd.Parameters.AddWithValue("$snap", snapshotJson ?? "{}");
                insCmd.Parameters.AddWithValue("$msg", (messageAr ?? string.Empty).Trim());
                insCmd.Parameters.AddWithValue("$conflictId", conflictId?.ToString() ?? (object)DBNull.Value);
                // The acknowledgement time is this machine's clock, unlike the trusted time the
                // writes use.
                insCmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                await insCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await using (var queueCmd = conn.CreateCommand())
            {
                queueCmd.Transaction = tx;
                // Accepted is matched ignoring case and deletes the queue row; any other outcome
                // is written trimmed onto the row, and ListLocalQueueAsync compares those names
                // exactly.
                queueCmd.CommandText = string.Equals(outcomeStatus, "Accepted", StringComparison.OrdinalIgnoreCase)
                    ? "DELETE FROM local_sync_queue WHERE operation_id = $opId;"
                    : "UPDATE local_sync_queue SET status = $status WHERE operation_id = $opId;";
                queueCmd.Parameters.AddWithValue("$opId", operationId.ToString());
                queueCmd.Parameters.AddWithValue("$status", outcomeStatus.Trim());
                await queueCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The receipt and the queue change commit together, so an operation is never deleted
            // without its stored outcome.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private const string VoucherUnavailableMessageAr =
        "تعذر إصدار رقم سند محلي: حقبة المحطة في التفويض غير صالحة أو نفدت حصة الأرقام المحجوزة. يرجى الاتصال بالإنترنت لتجديد التفويض.";

    /// <summary>
    /// Null when the lease lets the station write this action now; otherwise the Arabic reason.
    /// The caller's time is the trusted one, so only the lease's own status can lock it.
    /// </summary>
    private static string? CheckLeaseAction(LocalLeaseRecord lease, string actionCode, DateTimeOffset trustedUtcNow)
    {
        // Only a stored status that parses to SecurityRevokedLocked counts as revoked; an
        // unparseable status is treated as not revoked, and suspension is never passed in.
        var isRevoked = Enum.TryParse<LeaseOperationalStatus>(lease.Status, ignoreCase: true, out var stored)
            && stored == LeaseOperationalStatus.SecurityRevokedLocked;
        var status = LeaseAndQuotaRules.EvaluateLeaseOperationalStatus(
            trustedUtcNow, lease.WritingCutoffUtc, lease.ReadCutoffUtc, isRevoked, isSuspended: false, isTimeTrusted: true);
        // CanPerformAction decides from the evaluated status and the lease's allowed action list,
        // so a valid lease still refuses an action it does not list.
        if (LeaseAndQuotaRules.CanPerformAction(status, actionCode, lease.AllowedActions))
        {
            return null;
        }

        // The generic refusal is used when the status has no localized lock reason, as when the
        // lease is open but the action is not allowed.
        return LeaseAndQuotaRules.GetLocalizedLockReason(status)
            ?? "هذه العملية غير مصرح بها في تفويض المحطة الحالي.";
    }

    /// <summary>
    /// A cap of zero or less means no cap in the rules, so nothing is used up against it.
    /// </summary>
    private static long RemainingUnderCap(long capMinor, long usedMinor)
        => capMinor > 0 ? Math.Max(0L, capMinor - usedMinor) : long.MaxValue;

    /// <summary>
    /// Cash the lease already counts, plus what this store recorded for the branch since the lease
    /// was issued.
    /// </summary>
    private static async Task<long> ConsumedCashAsync(SqliteConnection conn, SqliteTransaction tx, LocalLeaseRecord lease, CancellationToken ct)
        => lease.ConsumedCashWindowMinor + (long)await ScalarAsync(conn, tx, """
    SELECT (SELECT COALESCE(SUM(amount_minor), 0) FROM local_cash_receipts WHERE branch_id = $bid AND created_at_utc >= $since)
         + (SELECT COALESCE(SUM(total_amount_minor), 0) FROM local_pos_sales WHERE branch_id = $bid AND created_at_utc >= $since);
    """, lease, ct).ConfigureAwait(false);

    /// <summary>
    /// Runs a sum scoped to the lease's branch and to records made since the lease was issued
    /// (times are stored as UTC "O" text, which sorts as time).
    /// </summary>
    private static async Task<decimal> ScalarAsync(SqliteConnection conn, SqliteTransaction tx, string sql, LocalLeaseRecord lease, CancellationToken ct)
    {
        // Each sum query binds the same two names, $bid and $since, so ConsumedCashAsync and the
        // stock query both rely on this method for their scope.
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$bid", lease.BranchId.ToString());
        // The issue time is formatted the same way as created_at_utc, so the text comparison in
        // the queries is a time comparison.
        cmd.Parameters.AddWithValue("$since", lease.IssuedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        // SUM over REAL quantity yields a double and over integer amounts a long; decimal holds
        // both, and ConsumedCashAsync casts the cash sum back to long.
        return Convert.ToDecimal(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the voucher of an already queued operation with this id, or null when no row exists,
    /// since ExecuteScalar gives null for an empty result.
    /// </summary>
    private static async Task<string?> FindQueuedVoucherAsync(SqliteConnection conn, SqliteTransaction tx, Guid operationId, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT voucher_number FROM local_sync_queue WHERE operation_id = $opid;";
        cmd.Parameters.AddWithValue("$opid", operationId.ToString());
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Issues the next "BR{branch}-S{station}E{epoch}-{seq}" number. Station and epoch come from
    /// the lease's StationEpoch token ("S2E3"); the lease names its branch only by id, so each
    /// branch id gets a number in this store in order of first use. Null when the token does not
    /// parse or the epoch's range is used up.
    /// </summary>
    private static async Task<string?> AllocateVoucherNumberAsync(SqliteConnection conn, SqliteTransaction tx, LocalLeaseRecord lease, CancellationToken ct)
    {
        // A token that does not parse ends in null, which the callers turn into the
        // voucher-unavailable refusal.
        if (!StationRules.TryParseStationEpoch(lease.StationEpoch, out var stationNumber, out var epoch))
        {
            return null;
        }

        int branchNumber;
        long lastIssued;
        await using (var readCmd = conn.CreateCommand())
        {
            readCmd.Transaction = tx;
            // The first column reuses the number already given to this branch id or takes one past
            // the highest in use; in an empty table MAX is NULL, so the first branch gets 1, and
            // after branches numbered 1 and 2 a new one gets 3. The second column falls back to
            // $none when this branch+station+epoch has no row.
            readCmd.CommandText = """
    SELECT
        COALESCE((SELECT branch_number FROM local_voucher_sequences WHERE branch_id = $bid LIMIT 1),
                 (SELECT COALESCE(MAX(branch_number), 0) + 1 FROM local_voucher_sequences)),
        COALESCE((SELECT last_issued_sequence FROM local_voucher_sequences
                  WHERE branch_id = $bid AND station_number = $sn AND station_epoch = $ep), $none);
    """;
            readCmd.Parameters.AddWithValue("$bid", lease.BranchId.ToString());
            readCmd.Parameters.AddWithValue("$sn", stationNumber);
            readCmd.Parameters.AddWithValue("$ep", epoch);
            readCmd.Parameters.AddWithValue("$none", VoucherRangeStart - 1);
            await using var reader = await readCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // A SELECT without FROM always yields exactly one row, so the read result is not
            // checked.
            await reader.ReadAsync(ct).ConfigureAwait(false);
            branchNumber = reader.GetInt32(0);
            lastIssued = reader.GetInt64(1);
        }

        string voucherNumber;
        StationVoucherSequenceState next;
        // An InvalidOperationException from the sequence state is taken as the range being
        // unusable and returns null without writing anything.
        try
        {
            (voucherNumber, next) = new StationVoucherSequenceState(
                branchNumber, stationNumber, epoch, VoucherRangeStart, VoucherRangeEnd, lastIssued).AllocateNext();
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        await using (var writeCmd = conn.CreateCommand())
        {
            writeCmd.Transaction = tx;
            // On an existing key only last_issued_sequence changes, so the branch number first
            // stored for a triple stays as it was.
            writeCmd.CommandText = """
    INSERT INTO local_voucher_sequences (branch_id, branch_number, station_number, station_epoch, last_issued_sequence)
    VALUES ($bid, $bn, $sn, $ep, $last)
    ON CONFLICT(branch_id, station_number, station_epoch) DO UPDATE SET last_issued_sequence = excluded.last_issued_sequence;
    """;
            writeCmd.Parameters.AddWithValue("$bid", lease.BranchId.ToString());
            writeCmd.Parameters.AddWithValue("$bn", branchNumber);
            writeCmd.Parameters.AddWithValue("$sn", stationNumber);
            writeCmd.Parameters.AddWithValue("$ep", epoch);
            // The stored counter is the one returned with the voucher, so the next call continues
            // from it; a rollback of the caller's transaction undoes this write too.
            writeCmd.Parameters.AddWithValue("$last", next.LastIssuedSequence);
            await writeCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        return voucherNumber;
    }

    /// <summary>
    /// Writes a pending queue row shaped as EncryptedLocalStationStore.EnqueueSyncOperationAsync
    /// writes it, with the payload hash from SyncRules.
    /// </summary>
    private static async Task EnqueueAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        Guid operationId,
        Guid entityId,
        string operationType,
        LocalLeaseRecord lease,
        Guid workerId,
        string payloadJson,
        string voucherNumber,
        string summaryAr,
        string nowText,
        CancellationToken ct)
    {
        // Rows start as Pending with base_version 1 and no dependencies, and the same time text
        // fills both occurred_at_utc and created_at_utc.
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
    INSERT INTO local_sync_queue (
        operation_id, entity_id, operation_type, base_version, lease_id, policy_version,
        occurred_at_utc, tenant_id, branch_id, station_id, worker_id, dependencies_json,
        payload_json, payload_hash, status, voucher_number, summary_ar, created_at_utc
    ) VALUES (
        $opid, $eid, $optype, 1, $lease, $polver,
        $now, $tid, $bid, $sid, $wid, '[]',
        $payload, $hash, 'Pending', $vouch, $sum, $now
    );
    """;
        cmd.Parameters.AddWithValue("$opid", operationId.ToString());
        cmd.Parameters.AddWithValue("$eid", entityId.ToString());
        cmd.Parameters.AddWithValue("$optype", operationType);
        cmd.Parameters.AddWithValue("$lease", lease.LeaseId.ToString());
        cmd.Parameters.AddWithValue("$polver", lease.PolicyVersion);
        cmd.Parameters.AddWithValue("$now", nowText);
        cmd.Parameters.AddWithValue("$tid", lease.TenantId.ToString());
        cmd.Parameters.AddWithValue("$bid", lease.BranchId.ToString());
        cmd.Parameters.AddWithValue("$sid", lease.StationId.ToString());
        cmd.Parameters.AddWithValue("$wid", workerId.ToString());
        cmd.Parameters.AddWithValue("$payload", payloadJson);
        // The hash is computed over the exact payload text stored, so the stored payload must not
        // be rewritten without recomputing it.
        cmd.Parameters.AddWithValue("$hash", Dratelin.Rules.Sync.SyncRules.ComputeCanonicalPayloadHash(payloadJson));
        cmd.Parameters.AddWithValue("$vouch", voucherNumber);
        cmd.Parameters.AddWithValue("$sum", summaryAr);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens and keys the connection the way EncryptedLocalStationStore does; a wrong key fails on
    /// the verifying read and the connection is not kept.
    /// </summary>
    private SqliteConnection EnsureOpenConnection()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A connection that exists but is not Open is replaced by opening a new one.
        if (_activeConnection != null && _activeConnection.State == ConnectionState.Open)
        {
            return _activeConnection;
        }

        // foreign_keys is a per-connection SQLite setting, so it must be set on every open for the
        // sale item references to be enforced; WAL with synchronous NORMAL sets the journaling,
        // and cipher_compatibility 4 fixes the SQLCipher format.
        _activeConnection = EncryptedSqliteConnection.Open(_databaseFilePath, _sqlCipherKey,
            "PRAGMA cipher_compatibility = 4; PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL; PRAGMA foreign_keys = ON;");
        return _activeConnection;
    }

    /// <summary>
    /// A second call returns at once; after the first, any member throws because
    /// EnsureOpenConnection checks _disposed and the gate is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _activeConnection?.Dispose();
        _activeConnection = null;
        // Wipes this instance's copy of the key; the caller's buffer was never held.
        CryptographicOperations.ZeroMemory(_sqlCipherKey);
        _gate.Dispose();
    }
}
