/*
 * Exercises the desktop runtime's local persistence and safety checks against real files in a
 * per-test temporary folder. Keys from one key manager open the encrypted station, snapshot and
 * operations SQLite stores; the tests also check that the wrong key is refused and that the files
 * are not readable as plain SQLite. Other tests cover snapshot checksum rejection, change-feed
 * merging, purge and re-initialise, protected enrollment storage, WebP sanitising with encrypted
 * staging, the outbound URL guard, and lease limits on offline payments and sales with their sync
 * queue. The last test checks update-package hash verification and the station database backup
 * made before an update.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Sync;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Updates;
using Dratelin.Rules;
using Dratelin.Rules.Sync;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// Runtime stores built as Program.Main builds them: keys from DesktopStationKeyMaterialManager
/// over a test protector, one encrypted file per store in a temp station data folder.
/// </summary>
public sealed class RuntimeStoresTests : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, so the checksum projection is serialised in the same JSON
    /// shape the snapshot store hashes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("dratelin-runtime-").FullName;
    /// <summary>
    /// Each instance has its own protector; a second new instance cannot decrypt what this one
    /// protected, as the enrollment test shows.
    /// </summary>
    private readonly TestSecretProtector _protector = new();

    public void Dispose()
    {
        // Pooled SQLite connections keep the database files open, so the pools are cleared before
        // the recursive delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, recursive: true);
    }

    /// <summary>
    /// Each call builds a fresh manager over the same security folder, so a second call reloads the
    /// saved keyset instead of creating a new one.
    /// </summary>
    private StationIsolatedDatabaseKeys LoadKeys()
        => new DesktopStationKeyMaterialManager(Path.Combine(_dataDir, "security"), _protector).LoadOrCreateIsolatedDatabaseKeys();

    [Fact]
    public void KeyMaterial_IsCreatedOnce_ReloadedAlike_AndDistinctPerDatabase()
    {
        using var first = LoadKeys();
        using var reloaded = LoadKeys();

        Assert.Equal(first.StationDbKey, reloaded.StationDbKey);
        Assert.Equal(first.AttachmentAesGcmKey, reloaded.AttachmentAesGcmKey);
        // All eight keys are 32 bytes and no two are the same, so no store or HMAC shares key
        // material with another.
        byte[][] all = [first.StationDbKey, first.SnapshotDbKey, first.OperationsDbKey, first.LeaseDbKey, first.TimeDbKey, first.TrustedTimeHmacKey, first.LeaseIntegrityHmacKey, first.AttachmentAesGcmKey];
        Assert.All(all, k => Assert.Equal(32, k.Length));
        Assert.Equal(all.Length, all.Select(Convert.ToHexString).Distinct().Count());
        // The keyset file on disk must not contain the raw key in Base64, which shows the keys are
        // kept in protected form.
        Assert.DoesNotContain(Convert.ToBase64String(first.StationDbKey), File.ReadAllText(Path.Combine(_dataDir, "security", "station-keyset.v1.json")));
    }

    [Theory]
    [InlineData("station")]
    [InlineData("snapshot")]
    [InlineData("operations")]
    public async Task EncryptedStore_ReopensWithItsKey_RefusesAnotherKey_AndIsNotPlainSqlite(string store)
    {
        using var keys = LoadKeys();
        var (path, key) = store switch
        {
            "station" => (Path.Combine(_dataDir, "station.db"), keys.StationDbKey),
            "snapshot" => (Path.Combine(_dataDir, "snapshot.db"), keys.SnapshotDbKey),
            _ => (Path.Combine(_dataDir, "operations.db"), keys.OperationsDbKey),
        };

        var written = await WriteAndReadAsync(store, path, key, write: true);
        var reread = await WriteAndReadAsync(store, path, key, write: false);

        Assert.NotNull(written);
        Assert.Equal(written, reread);
        // Opening with the lease database key, which differs from every store key, must fail with
        // a SQLite error rather than return rows.
        await Assert.ThrowsAsync<SqliteException>(() => WriteAndReadAsync(store, path, keys.LeaseDbKey, write: false));
        // A plain SQLite file starts with the "SQLite format 3" header, so an encrypted file must
        // not.
        Assert.False(File.ReadAllBytes(path).AsSpan().StartsWith("SQLite format 3\0"u8));
    }

    /// <summary>Opens one store, optionally writes a known row, and reads it back.</summary>
    private static async Task<string?> WriteAndReadAsync(string store, string path, byte[] key, bool write)
    {
        // Each branch writes one known row for its store type and returns it as a string, so the
        // write pass and the re-read pass can be compared directly.
        switch (store)
        {
            case "station":
            {
                using EncryptedLocalStationStore station = new(path, key);
                await station.InitializeAsync();
                if (write) await station.SaveSettingJsonAsync("probe", "{\"v\":42}");
                return await station.LoadSettingJsonAsync("probe");
            }
            case "snapshot":
            {
                using StationSnapshotStore snapshots = new(path, key);
                await snapshots.InitializeAsync();
                if (write) Assert.True(await snapshots.ApplySnapshotAsync(Snapshot("S1E1")));
                return (await snapshots.GetSnapshotMetadataAsync())?.StationEpoch;
            }
            default:
            {
                using LocalOperationStore operations = new(path, key);
                await operations.InitializeAsync();
                // The receipt is saved against a new operation id with no matching queue item, and
                // it still shows up in the receipt list.
                if (write) await operations.SaveReceiptAndAcknowledgeQueueItemAsync(Guid.NewGuid(), "NeedsReview", null, "{}", "بحاجة إلى مراجعة");
                var receipt = (await operations.ListLocalReceiptsAsync()).Single();
                return receipt.Status + "|" + receipt.MessageAr + "|" + receipt.ResultRef;
            }
        }
    }

    private static StationSnapshotDto Snapshot(string epoch, bool tamper = false)
    {
        var branch = new BranchProfileDto(Guid.NewGuid(), Guid.NewGuid(), "BR1", "الفرع الرئيسي", "0500000000", "الرياض", "300000000000003", "SAR", 2, "Asia/Riyadh");
        var snapshot = new StationSnapshotDto(
            Guid.NewGuid(), Guid.NewGuid(), branch.TenantId, branch.BranchId, epoch, 1, DateTimeOffset.UtcNow, string.Empty, branch,
            [new SnapshotWorkerDto(Guid.NewGuid(), "سارة", "sara", "CASHIER", ["POS.SALE"])],
            [], [new SnapshotPartDto(Guid.NewGuid(), "P-1", "شاشة", 15_000, null, 3)], [],
            new SnapshotOperationalLimitsDto(epoch, 72, 500, 100_000, DateTimeOffset.UtcNow));
        // The sender hashes the fields the store hashes, in the same shape.
        var checksum = StationRules.CalculateSha256Checksum(JsonSerializer.Serialize(new
        {
            snapshot.StationId, snapshot.TenantId, snapshot.BranchId, snapshot.StationEpoch, snapshot.BranchProfile,
            snapshot.AuthorizedWorkers, snapshot.CatalogDevices, snapshot.CatalogParts, snapshot.DocumentTemplates, snapshot.OperationalLimits
        }, JsonOptions));
        // The epoch is changed after the checksum is taken, so a tampered snapshot carries a
        // checksum over different content.
        return snapshot with { ChecksumSha256 = checksum, StationEpoch = tamper ? epoch + "9" : epoch };
    }

    [Fact]
    public async Task Snapshot_WithBadChecksum_IsRefused_AndKeepsTheAppliedOne()
    {
        using var keys = LoadKeys();
        using StationSnapshotStore snapshots = new(Path.Combine(_dataDir, "snapshot.db"), keys.SnapshotDbKey);
        await snapshots.InitializeAsync();
        Assert.True(await snapshots.ApplySnapshotAsync(Snapshot("S1E1")));

        // The rejected snapshot leaves the applied S1E1 snapshot in place, and the store is still
        // ready for offline use.
        Assert.False(await snapshots.ApplySnapshotAsync(Snapshot("S1E2", tamper: true)));

        Assert.Equal("S1E1", (await snapshots.GetSnapshotMetadataAsync())!.StationEpoch);
        Assert.True(await snapshots.IsReadyForOfflineUseAsync());
    }

    [Fact]
    public async Task StationStore_PurgedAndInitializedAgain_RecordsASale()
    {
        using var keys = LoadKeys();
        using EncryptedLocalStationStore store = new(Path.Combine(_dataDir, "station.db"), keys.StationDbKey);
        await store.InitializeAsync();
        // Each sale uses new ids and a new invoice number, so the second sale cannot clash with
        // the first.
        Task SellAsync() => store.RecordLocalPosSaleAsync(Guid.NewGuid(), "INV-" + Guid.NewGuid().ToString("N"), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            null, null, 2_500, "CASH", [new LocalPosSaleLineInput(Guid.NewGuid(), "P-1", "بطارية", 1m, 2_500, 2_500, string.Empty)]);
        await SellAsync();

        await store.PurgeAndResetDatabaseAsync();
        await store.InitializeAsync();
        await SellAsync();

        // Only the sale made after the purge remains, so purging removed the first one and
        // re-initialising left a working schema.
        Assert.Single(await store.ListLocalPosSalesAsync(null, null));
    }

    [Fact]
    public async Task StationStore_PartChangeWithoutAQuantityOrCode_KeepsTheStockOnHandAndTheCode()
    {
        using var keys = LoadKeys();
        using EncryptedLocalStationStore store = new(Path.Combine(_dataDir, "station.db"), keys.StationDbKey);
        await store.InitializeAsync();
        var partId = Guid.NewGuid();
        StationChangeFeedEntryContract Change(long sequence, string payloadJson) => new(sequence, "CatalogPart", partId, "Upsert", payloadJson, DateTimeOffset.UtcNow);

        // The second change sends only a price, yet the part code and the stock of 4 from the
        // first change are kept.
        await store.ApplyChangeFeedEntriesAsync([Change(1, """{"partCode":"P-1","sellingPriceMinor":2500,"quantityOnHand":4}"""), Change(2, """{"sellingPriceMinor":2700}""")]);

        Assert.Equal(("P-1", 2700L, 4), (await store.ListCatalogPartsAsync()).Select(p => (p.PartCode, p.SellingPriceMinor, p.QuantityOnHand)).Single());
    }

    [Fact]
    public void Enrollment_KeepsTheTokenProtected_AndLoadsItBack()
    {
        var securityDir = Path.Combine(_dataDir, "security");
        var response = new EnrollStationResponse(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "ST-01", "S1E1", "station-token-secret", DateTimeOffset.UtcNow);
        new StationEnrollmentManager(securityDir, _protector).SaveEnrollment(response);

        var loaded = new StationEnrollmentManager(securityDir, _protector).LoadEnrollment();

        Assert.Equal("station-token-secret", loaded!.StationToken);
        Assert.Equal(response.StationId, loaded.StationId);
        // The token is not written to the file in plain text.
        Assert.DoesNotContain("station-token-secret", File.ReadAllText(Path.Combine(securityDir, "station-enrollment.v1.json")));
        // A different protector instance cannot read the saved enrollment and throws a
        // cryptographic error.
        Assert.ThrowsAny<CryptographicException>(() => new StationEnrollmentManager(securityDir, new TestSecretProtector()).LoadEnrollment());
    }

    [Fact]
    public void WebpSanitizer_CleansARealWebp_AndStagingEncryptsItForReadBack()
    {
        using SKBitmap bitmap = new(8, 6);
        bitmap.Erase(SKColors.OrangeRed);
        // A real WebP is encoded with SkiaSharp, so the sanitizer gets a decodable image and not a
        // hand-made header.
        using var webp = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Webp, 90);
        using var keys = LoadKeys();
        var stagingDir = Path.Combine(_dataDir, "staged-attachments");
        using EncryptedAttachmentStagingStore staging = new(stagingDir, keys.AttachmentAesGcmKey);
        var (attachmentId, orderId) = (Guid.NewGuid(), Guid.NewGuid());

        var outcome = DesktopWebpSanitizer.SanitizeBase64ToCleanWebp(Convert.ToBase64String(webp.ToArray()), "photo.webp");
        var staged = staging.StageWebpAttachment(attachmentId, orderId, outcome.CleanWebpBytes);

        Assert.True(outcome.Succeeded, outcome.ErrorMessageAr);
        Assert.Equal(outcome.CleanWebpBytes, staging.ReadAndDecryptWebpAttachment(attachmentId, orderId));
        // WebP files carry a WEBP marker in their RIFF header. Finding none in the staged file
        // shows the image was encrypted before it was written.
        Assert.False(File.ReadAllBytes(staged.EncryptedFilePath).AsSpan().IndexOf("WEBP"u8) >= 0);
        using EncryptedAttachmentStagingStore otherKey = new(stagingDir, keys.OperationsDbKey);
        // Reading the same staged file under another key must fail authentication rather than
        // return bytes.
        Assert.ThrowsAny<CryptographicException>(() => otherKey.ReadAndDecryptWebpAttachment(attachmentId, orderId));
    }

    [Fact]
    public void WebpSanitizer_RejectsAFileDisguisedAsWebp()
    {
        // The bytes start with the executable "MZ" signature, not an image header, even though the
        // file name ends in .webp.
        var disguised = Encoding.ASCII.GetBytes("MZ\u0090\0 this is an executable named like a picture");

        var outcome = DesktopWebpSanitizer.SanitizeBytesToCleanWebp(disguised, "photo.webp");

        Assert.False(outcome.Succeeded);
        Assert.Null(outcome.CleanWebpBytes);
        Assert.False(string.IsNullOrWhiteSpace(outcome.ErrorMessageAr));
    }

    /// <summary>IP literals and refused names only, so nothing is resolved or dialled.</summary>
    [Theory]
    [InlineData("https://203.0.113.10/api/", true)]
    [InlineData("http://203.0.113.10", false)]
    [InlineData("https://127.0.0.1", false)]
    [InlineData("https://10.1.2.3", false)]
    [InlineData("https://localhost", false)]
    public async Task OutboundUrlGuard_AllowsOnlyPublicHttps(string url, bool allowed)
    {
        // Only a public address over https passes. Plain http, loopback, a private-range address
        // and localhost are refused, each with an Arabic message.
        var result = await OutboundHttpsUrlGuard.ValidatePublicHttpsBaseUrlAsync(url);

        Assert.Equal(allowed, result.IsAllowed);
        Assert.Equal(allowed, result.ErrorMessageAr is null);
    }

    private static LocalLeaseRecord Lease(
        DateTimeOffset now,
        IReadOnlyList<string>? allowedActions = null,
        long maxCashPerOrderMinor = 50_000,
        long consumedCashWindowMinor = 0,
        DateTimeOffset? writingCutoffUtc = null)
    {
        // By default, writing is allowed until a day from now, with a 50,000 per-order cap, a
        // 100,000 cash window with nothing used yet, and 5 units of allocated stock.
        var cutoff = writingCutoffUtc ?? now.AddDays(1);
        return new LocalLeaseRecord(
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "S2E3", "Writing", "key-1", 4,
            now.AddHours(-1), now.AddDays(30), now.AddDays(1), cutoff, cutoff.AddHours(48),
            maxCashPerOrderMinor, 100_000, consumedCashWindowMinor,
            allowedActions ?? ["REP.RECEIVE_PAYMENT", "POS.SALE"], "signature", "canonical", "WritingAllowed",
            AllocatedStockQuantity: 5m);
    }

    [Fact]
    public async Task LocalOperations_PaymentAndSale_GetVouchers_AndAreQueuedForSync()
    {
        using var keys = LoadKeys();
        using LocalOperationStore operations = new(Path.Combine(_dataDir, "operations.db"), keys.OperationsDbKey);
        await operations.InitializeAsync();
        var now = DateTimeOffset.UtcNow;
        var lease = Lease(now);
        var worker = Guid.NewGuid();

        // The payment of 12,000 and the sale of 2 × 4,000 = 8,000 both fit the default lease.
        var payment = await operations.ExecuteRepairPaymentAsync(
            new DesktopReceivePaymentRequestContract(Guid.NewGuid(), Guid.NewGuid(), lease.BranchId, 12_000), lease, worker, now);
        var sale = await operations.ExecuteSaleAsync(
            new DesktopCreateSaleRequestContract(Guid.NewGuid(), lease.BranchId, "عميل", "0500000000",
                [new DesktopSaleItemContract(Guid.NewGuid(), "P-1", "شاحن", 2m, 4_000, 8_000)], 8_000),
            lease, worker, now.AddMinutes(1));

        Assert.True(payment.Succeeded, payment.MessageAr);
        Assert.True(sale.Succeeded, sale.MessageAr);
        // Voucher numbers count up across operation types within the lease epoch: the payment gets
        // 1 and the sale gets 2.
        Assert.Equal("BR1-S2E3-00001", payment.VoucherNumber);
        Assert.Equal("BR1-S2E3-00002", sale.VoucherNumber);
        // The cash window falls by both operations, 100,000 − 12,000 − 8,000 = 80,000, and the
        // allocated stock falls from 5 to 3 after the two units sold.
        Assert.Equal(100_000 - 12_000 - 8_000, sale.RemainingCashWindowMinor);
        Assert.Equal(3m, sale.RemainingAllocatedStock);

        var queue = await operations.ListLocalQueueAsync(lease.BranchId);
        Assert.Equal([payment.OperationId, sale.OperationId], queue.Select(q => q.OperationId));
        Assert.Equal(["REPAIR_PAYMENT_RECEIVE", "POS_SALE_CONFIRM"], queue.Select(q => q.Type));
        Assert.Equal([payment.VoucherNumber, sale.VoucherNumber], queue.Select(q => q.VoucherNumber));
        Assert.All(queue, q =>
        {
            Assert.Equal("Pending", q.Status);
            Assert.Equal(lease.LeaseId, q.LeaseId);
            // Each queued payload carries the canonical hash the sync rules compute for it.
            Assert.Equal(SyncRules.ComputeCanonicalPayloadHash(q.PayloadJson), q.PayloadHash);
        });

        await operations.SaveReceiptAndAcknowledgeQueueItemAsync(payment.OperationId, "Accepted", "RCPT-1", "{}", "تم القبول");
        // Acknowledging the payment with an accepted receipt removes it from the queue, leaving
        // only the sale.
        Assert.Equal([sale.OperationId], (await operations.ListLocalQueueAsync(lease.BranchId)).Select(q => q.OperationId));
    }

    /// <summary>
    /// Each lease breaks one limit for a 12,000 payment. The action list lacks the payment action,
    /// the 5,000 per-order cap is too low, 95,000 already used plus 12,000 goes past the 100,000
    /// window, and the writing cutoff was a minute ago.
    /// </summary>
    public static TheoryData<string, Func<DateTimeOffset, LocalLeaseRecord>> RefusingLeases => new()
    {
        { "action not in lease", now => Lease(now, allowedActions: ["POS.SALE"]) },
        { "over per-operation cap", now => Lease(now, maxCashPerOrderMinor: 5_000) },
        { "over cash window", now => Lease(now, consumedCashWindowMinor: 95_000) },
        { "past writing cutoff", now => Lease(now, writingCutoffUtc: now.AddMinutes(-1)) },
    };

    [Theory]
    [MemberData(nameof(RefusingLeases))]
    public async Task LocalOperations_PaymentRefusedByTheLease_IsNotRecordedOrQueued(string _, Func<DateTimeOffset, LocalLeaseRecord> makeLease)
    {
        using var keys = LoadKeys();
        using LocalOperationStore operations = new(Path.Combine(_dataDir, "operations.db"), keys.OperationsDbKey);
        await operations.InitializeAsync();
        var now = DateTimeOffset.UtcNow;
        var lease = makeLease(now);

        var payment = await operations.ExecuteRepairPaymentAsync(
            new DesktopReceivePaymentRequestContract(Guid.NewGuid(), Guid.NewGuid(), lease.BranchId, 12_000), lease, Guid.NewGuid(), now);

        Assert.False(payment.Succeeded);
        // A refused payment gets no voucher number and an Arabic reason, and nothing is queued.
        Assert.Equal(string.Empty, payment.VoucherNumber);
        Assert.Matches(@"\p{IsArabic}", payment.MessageAr);
        Assert.Empty(await operations.ListLocalQueueAsync(Guid.Empty));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UpdatePackage_WithMatchingHash_BacksUpTheStationDb_ElseThrows(bool tampered)
    {
        using var keys = LoadKeys();
        var dbPath = Path.Combine(_dataDir, "station.db");
        var packagePath = Path.Combine(_dataDir, "Dratelin-full.nupkg");
        File.WriteAllBytes(packagePath, RandomNumberGenerator.GetBytes(4096));
        // The expected digest is lowercase hex SHA-256 of the package as first written. Appending
        // one character afterwards makes the file no longer match it.
        var expected = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(packagePath)));
        if (tampered) File.AppendAllText(packagePath, "x");

        using (EncryptedLocalStationStore station = new(dbPath, keys.StationDbKey))
        {
            await station.InitializeAsync();
            await station.SaveSettingJsonAsync("probe", "before-update");
            // The host prepares the update while the station store is open.
            var prepare = () => DesktopAutoUpdateService.PrepareUpdatePackage(packagePath, expected, dbPath, keys.StationDbKey);
            if (tampered)
            {
                Assert.ThrowsAny<CryptographicException>(prepare);
                // On a hash mismatch the method throws before any backup file is written.
                Assert.False(File.Exists(dbPath + ".pre-update.bak"));
                return;
            }

            prepare();
        }

        using EncryptedLocalStationStore backup = new(dbPath + ".pre-update.bak", keys.StationDbKey);
        Assert.Equal("before-update", await backup.LoadSettingJsonAsync("probe"));
    }
}
