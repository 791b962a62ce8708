/*
 * Sends a station's pending local operations to the server in one batch and writes each returned
 * outcome back into local storage. It also pulls change-feed pages and uploads attachments.
 * Pending work is read from the encrypted station store when one is supplied, otherwise from the
 * plain local operation store, and receipts are written to the same store. Upload and pull can be
 * routed through injected delegates instead of HTTP, but attachment upload always goes over HTTP.
 * Each HTTP request carries the enrollment's station token as a bearer header when one is
 * available.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Sync;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Storage;

namespace Dratelin.Desktop.Runtime.Sync;

public sealed class StationSyncClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// At least one of this and _stationStore is non-null, which the full constructor enforces;
    /// when both are set, the station store wins for reading the queue and for writing receipts.
    /// </summary>
    private readonly LocalOperationStore? _localStore;
    private readonly EncryptedLocalStationStore? _stationStore;
    private readonly StationEnrollmentManager? _enrollmentManager;
    /// <summary>
    /// When set, this replaces the HTTP POST for uploads, so that path attaches no bearer header
    /// and performs no status-code check.
    /// </summary>
    private readonly Func<StationSyncUploadBatchRequestContract, CancellationToken, Task<StationSyncUploadBatchResultContract>>? _uploadTransportOverride;
    private readonly Func<StationChangeFeedPullRequestContract, CancellationToken, Task<StationChangeFeedPullResultContract>>? _pullTransportOverride;
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are shared by request bodies and
    /// response parsing so both sides use the same naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds a plain-store client with no enrollment manager, so its HTTP requests go out without
    /// an Authorization header.
    /// </summary>
    public StationSyncClient(
        HttpClient httpClient,
        LocalOperationStore localStore,
        Func<StationSyncUploadBatchRequestContract, CancellationToken, Task<StationSyncUploadBatchResultContract>>? uploadTransportOverride = null,
        Func<StationChangeFeedPullRequestContract, CancellationToken, Task<StationChangeFeedPullResultContract>>? pullTransportOverride = null)
        : this(httpClient, localStore, (EncryptedLocalStationStore?)null, (StationEnrollmentManager?)null, uploadTransportOverride, pullTransportOverride)
    {
    }

    /// <summary>
    /// Builds an encrypted-store client; the bearer token is attached only if an enrollment manager
    /// is passed.
    /// </summary>
    public StationSyncClient(
        HttpClient httpClient,
        EncryptedLocalStationStore stationStore,
        StationEnrollmentManager? enrollmentManager = null,
        Func<StationSyncUploadBatchRequestContract, CancellationToken, Task<StationSyncUploadBatchResultContract>>? uploadTransportOverride = null,
        Func<StationChangeFeedPullRequestContract, CancellationToken, Task<StationChangeFeedPullResultContract>>? pullTransportOverride = null)
        : this(httpClient, (LocalOperationStore?)null, stationStore, enrollmentManager, uploadTransportOverride, pullTransportOverride)
    {
    }

    public StationSyncClient(
        HttpClient httpClient,
        LocalOperationStore? localStore,
        EncryptedLocalStationStore? stationStore,
        StationEnrollmentManager? enrollmentManager = null,
        Func<StationSyncUploadBatchRequestContract, CancellationToken, Task<StationSyncUploadBatchResultContract>>? uploadTransportOverride = null,
        Func<StationChangeFeedPullRequestContract, CancellationToken, Task<StationChangeFeedPullResultContract>>? pullTransportOverride = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // A client with neither store could not read a queue, and the upload path dereferences
        // _localStore with ! whenever _stationStore is null.
        if (localStore is null && stationStore is null)
        {
            throw new ArgumentException("Either localStore or stationStore must be provided.");
        }
        
        _localStore = localStore;
        _stationStore = stationStore;
        _enrollmentManager = enrollmentManager;
        _uploadTransportOverride = uploadTransportOverride;
        _pullTransportOverride = pullTransportOverride;
    }

    public async Task<StationSyncBatchSummary> UploadPendingOperationsAsync(
        Guid tenantId,
        Guid branchId,
        Guid stationId,
        Guid leaseId,
        string stationEpoch,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<DesktopLocalOperationContract> queue;
        if (_stationStore is not null)
        {
            queue = await _stationStore.ListPendingSyncOperationsAsync(branchId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            queue = await _localStore!.ListLocalQueueAsync(branchId, cancellationToken).ConfigureAwait(false);
        }

        // Items already held for review, blocked, or rejected are not resent; the match ignores
        // case, so "rejected" is also excluded, while any other status, including unknown ones, is
        // uploaded.
        var operations = queue
            .Where(op => !string.Equals(op.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(op.Status, "BlockedByParentReview", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(op.Status, "Rejected", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // An empty queue returns an all-zero summary without calling the server or the override.
        if (operations.Count == 0)
        {
            return new StationSyncBatchSummary(
                TotalOperations: 0,
                AcceptedCount: 0,
                NeedsReviewCount: 0,
                BlockedByParentReviewCount: 0,
                RejectedCount: 0);
        }

        var request = new StationSyncUploadBatchRequestContract(
            StationId: stationId,
            BranchId: branchId,
            LeaseId: leaseId,
            StationEpoch: stationEpoch,
            Operations: operations);

        StationSyncUploadBatchResultContract result;
        if (_uploadTransportOverride is not null)
        {
            result = await _uploadTransportOverride(request, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The "D" format writes each Guid as 36 hyphenated characters; the relative path is
            // resolved against the HttpClient's BaseAddress.
            var path = $"api/v1/centers/{tenantId:D}/stations/{stationId:D}/sync/upload";
            using var message = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            AttachBearerToken(message);
            using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // A non-2xx response throws here before any receipt is saved, so every sent operation
            // stays in the queue for the next call.
            response.EnsureSuccessStatusCode();
            // The ! only silences the nullability warning; a literal null JSON body would leave
            // result null and fail at result.Results below.
            result = await response.Content.ReadFromJsonAsync<StationSyncUploadBatchResultContract>(JsonOptions, cancellationToken).ConfigureAwait(false)!;
        }

        var accepted = 0;
        var review = 0;
        var blocked = 0;
        var rejected = 0;

        // Receipts are saved one at a time; if a save throws partway through, the earlier items
        // have already been written and the later ones have not.
        foreach (var item in result.Results)
        {
            if (_stationStore is not null)
            {
                await _stationStore.SaveReceiptAndAcknowledgeQueueItemAsync(
                    item.OperationId,
                    item.OutcomeStatus,
                    item.ResultRef,
                    item.ResponseSnapshotJson,
                    item.MessageAr,
                    item.ConflictId,
                    cancellationToken).ConfigureAwait(false);
            }
            else if (_localStore is not null)
            {
                await _localStore.SaveReceiptAndAcknowledgeQueueItemAsync(
                    item.OperationId,
                    item.OutcomeStatus,
                    item.ResultRef,
                    item.ResponseSnapshotJson,
                    item.MessageAr,
                    item.ConflictId,
                    cancellationToken).ConfigureAwait(false);
            }

            // Unrecognised outcome strings are still saved but counted in no bucket; for example,
            // results Accepted, Accepted, Deferred give TotalOperations 3 and AcceptedCount 2,
            // with the other counts at 0.
            if (string.Equals(item.OutcomeStatus, "Accepted", StringComparison.OrdinalIgnoreCase)) accepted++;
            else if (string.Equals(item.OutcomeStatus, "NeedsReview", StringComparison.OrdinalIgnoreCase)) review++;
            else if (string.Equals(item.OutcomeStatus, "BlockedByParentReview", StringComparison.OrdinalIgnoreCase)) blocked++;
            else if (string.Equals(item.OutcomeStatus, "Rejected", StringComparison.OrdinalIgnoreCase)) rejected++;
        }

        // TotalOperations is the number of results the server returned, which need not equal the
        // number of operations sent.
        return new StationSyncBatchSummary(
            TotalOperations: result.Results.Count,
            AcceptedCount: accepted,
            NeedsReviewCount: review,
            BlockedByParentReviewCount: blocked,
            RejectedCount: rejected);
    }

    /// <summary>
    /// The cursor values are passed through unchanged; the caller must keep them and advance them
    /// from the returned result.
    /// </summary>
    public async Task<StationChangeFeedPullResultContract> PullChangeFeedAsync(
        Guid tenantId,
        Guid branchId,
        Guid stationId,
        long lastSequenceNumber,
        long scopeVersion,
        string? snapshotToken = null,
        CancellationToken cancellationToken = default)
    {
        var request = new StationChangeFeedPullRequestContract(
            StationId: stationId,
            BranchId: branchId,
            LastSequenceNumber: lastSequenceNumber,
            ScopeVersion: scopeVersion,
            SnapshotToken: snapshotToken);

        // The override's result is returned as is, without a bearer header or a status check.
        if (_pullTransportOverride is not null)
        {
            return await _pullTransportOverride(request, cancellationToken).ConfigureAwait(false);
        }

        var path = $"api/v1/centers/{tenantId:D}/stations/{stationId:D}/sync/changes";
        using var message = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };
        AttachBearerToken(message);

        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A non-success status throws before the body is read, so the caller's cursor is not
        // advanced by a failed pull.
        return await response.Content.ReadFromJsonAsync<StationChangeFeedPullResultContract>(JsonOptions, cancellationToken).ConfigureAwait(false)!;
    }

    /// <summary>
    /// Unlike upload and pull, this method has no override delegate and always sends over HTTP.
    /// </summary>
    public async Task<StationAttachmentUploadResultContract> UploadAttachmentAsync(
        Guid tenantId,
        Guid stationId,
        StationAttachmentUploadRequestContract request,
        CancellationToken cancellationToken = default)
    {
        // The request is validated before the path or message is built, so a null argument fails
        // before anything is sent.
        ArgumentNullException.ThrowIfNull(request);

        var path = $"api/v1/centers/{tenantId:D}/stations/{stationId:D}/sync/attachments";
        using var message = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };
        AttachBearerToken(message);

        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StationAttachmentUploadResultContract>(JsonOptions, cancellationToken).ConfigureAwait(false)!;
    }

    /// <summary>
    /// The enrollment is loaded on every request, so a renewed token is used without recreating the
    /// client; if there is no manager, no manifest, or a blank token, the header stays unset and
    /// the request is sent unauthenticated.
    /// </summary>
    private void AttachBearerToken(HttpRequestMessage request)
    {
        var manifest = _enrollmentManager?.LoadEnrollment();
        if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.StationToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", manifest.StationToken);
        }
    }
}
