/*
 * Assembles the shell-state payload for the desktop UI by merging the stored branch profile,
 * enrollment, lease, session, clock tracker, sync state and locally stored orders and queue rows
 * into one anonymous object. Each of these sources may be absent, and a missing one falls back to
 * a fixed default instead of failing. Identity values are resolved in priority order. Clock and
 * lease checks produce at most one warning string. Stored UI preferences replace the built-in
 * defaults when they parse.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Bridge;

public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// A non-null requestedBranchId overrides every stored branch source, and the queued-operation
    /// listing is filtered by the resolved branch, so it also picks which queue rows come back.
    /// </summary>
    private async Task<object?> BuildStationShellStatePayloadAsync(Guid? requestedBranchId, CancellationToken ct)
    {
        var activeLease = _leaseManager?.ActiveLease;
        var activeSession = _sessionManager?.ActiveSession;
        var enrollment = _enrollmentManager?.LoadEnrollment();

        var branchProfile = _stationStore == null ? null : await _stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false);

        // Tenant resolves from the branch profile, then the enrollment, then the active lease,
        // then the fixed GUID. For example, with no profile but an enrollment, the enrollment's
        // TenantId is used. The requested branch does not affect the tenant.
        var tenantId = branchProfile?.TenantId ?? enrollment?.TenantId ?? activeLease?.TenantId ?? Guid.Parse("11111111-1111-1111-1111-111111111111");
        var branchId = requestedBranchId ?? branchProfile?.BranchId ?? enrollment?.BranchId ?? activeLease?.BranchId ?? Guid.Parse("11111111-1111-1111-1111-111111111111");
        var stationCode = !string.IsNullOrWhiteSpace(branchProfile?.BranchCode) ? branchProfile!.BranchCode : "MAIN-01";
        var branchName = !string.IsNullOrWhiteSpace(branchProfile?.DisplayName) ? branchProfile!.DisplayName : "الفرع الرئيسي المعتمد";
        var currencyCode = !string.IsNullOrWhiteSpace(branchProfile?.CurrencyCode) ? branchProfile!.CurrencyCode : "EGP";
        // A missing profile makes the lifted comparison false, so the scale becomes 2. A stored 0
        // also becomes 2, while a stored 3 stays 3.
        var minorUnitScale = branchProfile?.MinorUnitScale > 0 ? branchProfile.MinorUnitScale : 2;

        // Falls back from trusted time to the latest recorded time, then to the system clock.
        var utcNow = _timeTracker?.GetTrustedUtcNow() ?? (_timeTracker?.LatestRecord?.RecordedAtUtc ?? DateTimeOffset.UtcNow);

        string? trustedTimeReason = null;
        // A rollback or untrusted clock takes precedence. The lease is evaluated only when the
        // clock is fine, so only one reason is ever reported.
        if (_timeTracker != null && (_timeTracker.RollbackDetected || !_timeTracker.IsTimeTrusted))
        {
            trustedTimeReason = "تم رصد تراجع في ساعة النظام؛ تم إيقاف الكتابة المحلية مؤقتاً لحين المزامنة.";
        }
        else if (_leaseManager != null && activeLease != null)
        {
            // The lease is judged against the time resolved above. Any status other than Active
            // becomes the localized lock reason.
            LeaseOperationalStatus leaseStatus = _leaseManager.EvaluateStatus(utcNow);
            if (leaseStatus != LeaseOperationalStatus.Active)
            {
                trustedTimeReason = LeaseAndQuotaRules.GetLocalizedLockReason(leaseStatus);
            }
        }

        // These defaults are kept when there is no store, the stored JSON is blank, or it fails to
        // parse.
        object uiPrefsElement = new
        {
            branchId = branchId,
            isRtl = false,
            shellMode = "operations",
            themeProfile = "Balanced",
            uiDensity = "light",
            reducedMotion = true,
            commandPaletteState = new { },
            favoriteWidgetIds = Array.Empty<string>()
        };

        if (_stationStore != null)
        {
            var uiPrefsJson = await _stationStore.LoadWorkspacePreferencesJsonAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(uiPrefsJson))
            {
                try
                {
                    // The parsed element replaces the defaults wholesale rather than merging, so
                    // keys missing from the stored JSON are not filled in. The empty catch keeps
                    // the defaults on malformed JSON.
                    uiPrefsElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(uiPrefsJson, JsonOptions);
                }
                catch { }
            }
        }

        // At most 25 local orders are listed, with no search query, and at most 50 queued
        // operations for the resolved branch.
        var localOrders = _stationStore == null ? Array.Empty<WorkspaceOrderRowContract>() : await _stationStore.ListLocalRepairOrdersAsync(query: null, limit: 25, ct: ct).ConfigureAwait(false);
        var queuedOperations = _stationStore == null ? Array.Empty<LocalStationQueueRow>() : await _stationStore.ListQueuedOperationsAsync(branchId, 50, ct).ConfigureAwait(false);

        // isOnline is true only when sync is running and its last run succeeded. isOwner accepts
        // the role code OWNER or OWN, ignoring case.
        return new
        {
            tenantId = tenantId,
            tenantName = "مركز الصيانة السحابي",
            branchId = branchId,
            branchName = branchName,
            currencyCode = currencyCode,
            minorUnitScale = minorUnitScale,
            operatorDisplayName = !string.IsNullOrWhiteSpace(activeSession?.DisplayName) ? activeSession.DisplayName : "مشغل المحطة المكتبية",
            isOnline = _syncCoordinator?.CurrentState?.IsRunning == true && (_syncCoordinator?.CurrentState?.LastSyncSucceeded == true),
            isOwner = activeSession != null && (string.Equals(activeSession.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) || string.Equals(activeSession.RoleCode, "OWN", StringComparison.OrdinalIgnoreCase)),
            permissions = activeSession?.Permissions ?? Array.Empty<string>(),
            trustedTimeWarningAr = trustedTimeReason,
            stations = new[]
            {
                new
                {
                    // There is exactly one station entry, and all of its flags are set to true
                    // whatever the actual lease or session state is.
                    branchId = branchId,
                    branchCode = stationCode,
                    displayName = branchName,
                    isDefault = true,
                    isActive = true,
                    isOpen = true,
                    hasOpenSession = true,
                    supportsOffline = true,
                    isEnrolled = true,
                    isCurrent = true
                }
            },
            availableNavigationItems = DefaultDesktopNavigationItems,
            quickFilters = new[] { "customerName", "customerPhone", "problemDescription" },
            uiPreferences = uiPrefsElement,
            localOrders = localOrders,
            queuedOperations = queuedOperations.Select(q => new
            {
                operationId = q.OperationId,
                tenantId = q.TenantId,
                branchId = q.BranchId,
                operationType = q.OperationType,
                status = q.Status,
                summaryAr = q.SummaryAr,
                createdAt = q.CreatedAtUtc.ToString("O")
            }).ToArray()
        };
    }
}
