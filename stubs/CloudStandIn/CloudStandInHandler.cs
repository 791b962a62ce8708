// Stand-in for the Dratelin cloud server, written for tests and tries: it answers in-process the
// endpoints the station calls (health, pairing enrollment, snapshot, sync upload, change feed,
// attachments) from in-memory state. Nothing is dialled, and it issues no leases.
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Sync;
using Dratelin.Rules;
using Dratelin.Rules.Sync;

namespace Dratelin.Stubs.CloudStandIn;

/// <summary>
/// Hand it to the station's HttpClient under a public https base address such as
/// https://203.0.113.10/ (an address literal, so the station's URL guard needs no DNS). All state
/// sits behind one lock, so concurrent requests see one consistent cloud.
/// </summary>
public sealed class CloudStandInHandler : HttpMessageHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(15);

    /// <summary>The branch data never changes here, so its scope version stays at one.</summary>
    private const long ScopeVersion = 1;

    private readonly object _lock = new();
    private readonly Dictionary<string, PendingPairing> _pairingCodes = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, EnrolledStation> _stations = new();
    private readonly Dictionary<Guid, SyncOutcome> _outcomes = new();
    private readonly Dictionary<Guid, StationSyncOperationResultItemContract> _judged = new();
    private readonly List<FeedItem> _feed = new();
    private readonly Dictionary<string, byte[]> _attachmentsByHash = new(StringComparer.Ordinal);
    private long _lastSequence;

    private sealed record BranchData(BranchProfileDto Profile, IReadOnlyList<SnapshotWorkerDto> Workers, IReadOnlyList<SnapshotPartDto> Parts);
    private sealed record PendingPairing(BranchData Branch, DateTimeOffset ExpiresAtUtc);
    private sealed record EnrolledStation(EnrollStationResponse Identity, BranchData Branch);
    private sealed record FeedItem(Guid TenantId, Guid BranchId, StationChangeFeedEntryContract Entry);

    /// <summary>
    /// What an administrator does in the cloud before pairing: the code enrolls one station into
    /// the profile's branch, whose workers and parts the snapshot then carries.
    /// </summary>
    public GeneratePairingCodeResponse IssuePairingCode(BranchProfileDto branchProfile, IReadOnlyList<SnapshotWorkerDto> workers, IReadOnlyList<SnapshotPartDto> parts)
    {
        var code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8", CultureInfo.InvariantCulture);
        var expiresAtUtc = DateTimeOffset.UtcNow + PairingCodeLifetime;
        lock (_lock)
        {
            _pairingCodes[code] = new PendingPairing(new BranchData(branchProfile, workers, parts), expiresAtUtc);
        }

        return new GeneratePairingCodeResponse(code, expiresAtUtc, branchProfile.TenantId, branchProfile.BranchId);
    }

    /// <summary>
    /// A change made in the cloud (for example a price edited in the back office); it reaches the
    /// branch's stations through the change feed. Returns its sequence number.
    /// </summary>
    public long PublishChange(Guid tenantId, Guid branchId, string entityType, Guid entityId, string action, string payloadJson)
    {
        lock (_lock)
        {
            return AppendToFeed(tenantId, branchId, entityType, entityId, action, payloadJson);
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var segments = request.RequestUri!.AbsolutePath.Trim('/').Split('/');
        var isPost = request.Method == HttpMethod.Post;
        try
        {
            switch (segments)
            {
                case ["health"] when request.Method == HttpMethod.Get:
                    return Json(HttpStatusCode.OK, new { status = "Healthy" });
                case ["api", "v1", "centers", var tenant, "stations", "enroll-pairing"] when isPost && Guid.TryParse(tenant, out var tenantId):
                    return Enroll(tenantId, await ReadAsync<EnrollByPairingCodeRequest>(request, cancellationToken).ConfigureAwait(false));
                case ["api", "v1", "centers", var tenant, "stations", var stationText, .. var rest]
                    when Guid.TryParse(tenant, out var tenantId) && Guid.TryParse(stationText, out var stationId):
                    // Every station endpoint needs the token issued at enrollment for this station.
                    var station = Authenticate(request, tenantId, stationId);
                    if (station is null)
                    {
                        return Problem(HttpStatusCode.Unauthorized, "رمز المحطة مفقود أو غير صالح.");
                    }

                    switch (rest)
                    {
                        case ["snapshot"] when request.Method == HttpMethod.Get:
                            return Json(HttpStatusCode.OK, BuildSnapshot(station));
                        case ["sync", "upload"] when isPost:
                            return Json(HttpStatusCode.OK, JudgeUpload(station, await ReadAsync<StationSyncUploadBatchRequestContract>(request, cancellationToken).ConfigureAwait(false)));
                        case ["sync", "changes"] when isPost:
                            return Json(HttpStatusCode.OK, Pull(station, await ReadAsync<StationChangeFeedPullRequestContract>(request, cancellationToken).ConfigureAwait(false)));
                        case ["sync", "attachments"] when isPost:
                            return Json(HttpStatusCode.OK, StoreAttachment(await ReadAsync<StationAttachmentUploadRequestContract>(request, cancellationToken).ConfigureAwait(false)));
                    }

                    break;
            }
        }
        catch (JsonException)
        {
            return Problem(HttpStatusCode.BadRequest, "جسم الطلب غير صالح.");
        }

        return Problem(HttpStatusCode.NotFound, "المسار غير موجود.");
    }

    private HttpResponseMessage Enroll(Guid tenantId, EnrollByPairingCodeRequest request)
    {
        lock (_lock)
        {
            var code = (request.PairingCode ?? string.Empty).Trim();
            if (!_pairingCodes.TryGetValue(code, out var pending) ||
                pending.Branch.Profile.TenantId != tenantId ||
                pending.ExpiresAtUtc < DateTimeOffset.UtcNow)
            {
                return Problem(HttpStatusCode.BadRequest, "كود الإقران غير صالح أو منتهي الصلاحية.");
            }

            // A code enrolls one station only: it is spent here.
            _pairingCodes.Remove(code);
            var branch = pending.Branch;
            var stationNumber = _stations.Values.Count(s => s.Identity.BranchId == branch.Profile.BranchId) + 1;
            var identity = new EnrollStationResponse(
                StationId: Guid.NewGuid(),
                TenantId: tenantId,
                BranchId: branch.Profile.BranchId,
                StationCode: $"{branch.Profile.BranchCode}-ST{stationNumber:D2}",
                StationEpoch: $"S{stationNumber}E1",
                StationToken: Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                EnrolledAtUtc: DateTimeOffset.UtcNow);
            _stations[identity.StationId] = new EnrolledStation(identity, branch);
            return Json(HttpStatusCode.OK, identity);
        }
    }

    private EnrolledStation? Authenticate(HttpRequestMessage request, Guid tenantId, Guid stationId)
    {
        var auth = request.Headers.Authorization;
        if (auth is null || !string.Equals(auth.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(auth.Parameter))
        {
            return null;
        }

        lock (_lock)
        {
            return _stations.TryGetValue(stationId, out var station) &&
                   station.Identity.TenantId == tenantId &&
                   CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(auth.Parameter), Encoding.UTF8.GetBytes(station.Identity.StationToken))
                ? station
                : null;
        }
    }

    private static StationSnapshotDto BuildSnapshot(EnrolledStation station)
    {
        var identity = station.Identity;
        var branch = station.Branch;
        IReadOnlyList<SnapshotDeviceModelDto> devices = Array.Empty<SnapshotDeviceModelDto>();
        IReadOnlyList<SnapshotTemplateDto> templates = Array.Empty<SnapshotTemplateDto>();
        var limits = new SnapshotOperationalLimitsDto(identity.StationEpoch, 72, 500, 5_000_000, DateTimeOffset.UtcNow);

        // The same members, in the same order and with the same JSON settings, as
        // EncryptedLocalStationStore.VerifySnapshotChecksum hashes on the station.
        var canonicalJson = JsonSerializer.Serialize(new
        {
            StationId = identity.StationId,
            TenantId = identity.TenantId,
            BranchId = identity.BranchId,
            StationEpoch = identity.StationEpoch,
            BranchProfile = branch.Profile,
            AuthorizedWorkers = branch.Workers,
            CatalogDevices = devices,
            CatalogParts = branch.Parts,
            DocumentTemplates = templates,
            OperationalLimits = limits
        }, JsonOptions);

        return new StationSnapshotDto(
            Guid.NewGuid(), identity.StationId, identity.TenantId, identity.BranchId, identity.StationEpoch, ScopeVersion,
            DateTimeOffset.UtcNow, StationRules.CalculateSha256Checksum(canonicalJson), branch.Profile, branch.Workers,
            devices, branch.Parts, templates, limits);
    }

    /// <summary>
    /// Judges each operation once (a repeated upload gets the earlier answer): a payload that does
    /// not match its hash is rejected; one whose dependencies are all accepted is accepted; the
    /// rest wait on a dependency, which blocks them under a failed parent (the rules' cascade)
    /// and otherwise sends them to review.
    /// </summary>
    private StationSyncUploadBatchResultContract JudgeUpload(EnrolledStation station, StationSyncUploadBatchRequestContract batch)
    {
        lock (_lock)
        {
            var fresh = batch.Operations.Where(op => !_judged.ContainsKey(op.OperationId)).ToList();
            foreach (var op in fresh)
            {
                _outcomes[op.OperationId] = !SyncRules.ValidateCanonicalPayloadHash(op.PayloadJson, op.PayloadHash)
                    ? SyncOutcome.Rejected
                    : op.Dependencies.All(d => _outcomes.TryGetValue(d, out var parent) && parent == SyncOutcome.Accepted)
                        ? SyncOutcome.Accepted
                        : SyncOutcome.DependencyPending;
            }

            SyncRules.ApplyDependencyCascade(_outcomes, fresh.ToDictionary(op => op.OperationId, op => op.Dependencies));

            foreach (var op in fresh)
            {
                var outcome = _outcomes[op.OperationId] == SyncOutcome.DependencyPending ? SyncOutcome.NeedsReview : _outcomes[op.OperationId];
                _outcomes[op.OperationId] = outcome;
                var (resultRef, messageAr) = outcome switch
                {
                    SyncOutcome.Accepted => (
                        $"CLOUD-SEQ-{AppendToFeed(station.Identity.TenantId, station.Identity.BranchId, op.Type, op.EntityId, "Upsert", op.PayloadJson)}",
                        "قُبلت العملية وسُجلت في السحابة."),
                    SyncOutcome.BlockedByParentReview => (string.Empty, "العملية موقوفة لأن عملية تعتمد عليها رُفضت أو تنتظر المراجعة."),
                    SyncOutcome.NeedsReview => (string.Empty, "العملية تحتاج إلى مراجعة لأن عملية تعتمد عليها لم تُقبل."),
                    _ => (string.Empty, "رُفضت العملية لأن بصمة الحمولة لا تطابق محتواها."),
                };
                _judged[op.OperationId] = new StationSyncOperationResultItemContract(op.OperationId, outcome.ToString(), resultRef, "{}", messageAr);
            }

            return new StationSyncUploadBatchResultContract(
                batch.StationId, batch.BranchId, DateTimeOffset.UtcNow,
                batch.Operations.Select(op => _judged[op.OperationId]).ToList());
        }
    }

    private StationChangeFeedPullResultContract Pull(EnrolledStation station, StationChangeFeedPullRequestContract request)
    {
        lock (_lock)
        {
            var entries = _feed
                .Where(f => f.TenantId == station.Identity.TenantId && f.BranchId == station.Identity.BranchId && f.Entry.SequenceNumber > request.LastSequenceNumber)
                .Select(f => f.Entry)
                .ToList();
            return new StationChangeFeedPullResultContract(false, _lastSequence, ScopeVersion, entries);
        }
    }

    private StationAttachmentUploadResultContract StoreAttachment(StationAttachmentUploadRequestContract request)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(request.Base64Content);
        }
        catch (FormatException)
        {
            return new StationAttachmentUploadResultContract(false, request.AttachmentId, string.Empty, 0, "محتوى المرفق ليس Base64 صالحاً.");
        }

        var hash = StationRules.CalculateSha256Checksum(bytes);
        if (!string.Equals(hash, request.Sha256Hex?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new StationAttachmentUploadResultContract(false, request.AttachmentId, hash, bytes.LongLength, "بصمة المرفق لا تطابق محتواه.");
        }

        lock (_lock)
        {
            _attachmentsByHash[hash] = bytes;
        }

        return new StationAttachmentUploadResultContract(true, request.AttachmentId, hash, bytes.LongLength, "حُفظ المرفق في السحابة.");
    }

    private long AppendToFeed(Guid tenantId, Guid branchId, string entityType, Guid entityId, string action, string payloadJson)
    {
        _lastSequence++;
        _feed.Add(new FeedItem(tenantId, branchId, new StationChangeFeedEntryContract(_lastSequence, entityType, entityId, action, payloadJson, DateTimeOffset.UtcNow)));
        return _lastSequence;
    }

    private static async Task<T> ReadAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        return request.Content is null
            ? throw new JsonException()
            : await request.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false) ?? throw new JsonException();
    }

    private static HttpResponseMessage Json<T>(HttpStatusCode status, T body)
    {
        var response = new HttpResponseMessage(status) { Content = JsonContent.Create(body, options: JsonOptions) };
        // The station reads the server time from the Date header when it checks reachability.
        response.Headers.Date = DateTimeOffset.UtcNow;
        return response;
    }

    private static HttpResponseMessage Problem(HttpStatusCode status, string detailAr)
    {
        return Json(status, new { status = (int)status, detail = detailAr });
    }
}
