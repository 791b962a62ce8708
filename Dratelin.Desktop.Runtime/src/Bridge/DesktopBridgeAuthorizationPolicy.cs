/*
 * Decides whether a desktop bridge command may run, from the command name, an optional JSON
 * payload, the worker session and station state. Authorize works through fixed steps: it allows
 * everything when no station runtime and no session manager exist, then lets listed bootstrap
 * commands through without login, then requires a logged-in session with a non-empty user id, then
 * checks permissions. The permission check uses either the payload-dependent drawer test or the
 * per-command lookup table, and HasAnyPermissionOrOwner performs the match. Commands that are
 * neither bootstrap nor in the table only need a logged-in worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dratelin.Contracts.Desktop;
using Dratelin.Desktop.Runtime.Workers;

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// Outcome of one authorization check; ErrorCode and MessageAr stay null when Allowed is true and
/// are both set on every denial Authorize returns.
/// </summary>
public sealed record BridgeAuthCheckResult(
    bool Allowed,
    string? ErrorCode = null,
    string? MessageAr = null)
{
    public static readonly BridgeAuthCheckResult Success = new(Allowed: true);
}

public static class DesktopBridgeAuthorizationPolicy
{
    public const string UnauthenticatedErrorCode = "BRIDGE_WORKER_NOT_AUTHENTICATED";
    public const string ForbiddenPermissionErrorCode = "BRIDGE_PERMISSION_DENIED";

    /// <summary>
    /// Shared by the printer.kickDrawer entry and by printer.testPage calls whose payload kind is
    /// "drawer", so editing it changes both.
    /// </summary>
    public static readonly string[] CashDrawerPermissions = {
        "CASH_DRAWER_OPEN",
        "POS.SELL",
        "CASH.RECEIVE",
        "PRN.MANAGE",
        "OWNER"
    };

    public static readonly string[] PrinterTestPagePermissions = {
        "PRN.MANAGE",
        "STN.MANAGE",
        "OWNER"
    };

    /// <summary>
    /// Names are matched with ordinal, case-sensitive comparison, so "Station.status" is not a
    /// bootstrap command and falls through to the login check.
    /// </summary>
    private static readonly HashSet<string> BootstrapUnauthenticatedCommands = new(StringComparer.Ordinal)
    {
        "shell.load",
        "station.status",
        "station.diagnostics",
        "station.sessionStatus",
        "station.enroll",
        "theme.sync",
        "worker.login",
        "worker.switch",
        "worker.current",
        "worker.list",
        "lease.status",
        "lease.apply",
        "time.check"
    };

    /// <summary>
    /// A worker needs any one permission in the list, not all of them; "OWNER" here is matched as a
    /// permission string, separate from the role-code check.
    /// </summary>
    private static readonly Dictionary<string, string[]> CommandRequiredAnyPermissions = new(StringComparer.Ordinal)
    {
        ["printer.kickDrawer"] = CashDrawerPermissions,
        ["printer.testPage"] = PrinterTestPagePermissions,
        ["printer.saveMapping"] = new[] { "STN.MANAGE", "PRN.MANAGE", "OWNER" },

        ["sync.conflicts.resolve"] = new[] { "SYN.RESOLVE", "STA.RECOVER", "STN.MANAGE", "OWNER" },
        ["repair.receivePayment"] = new[] { "REP.RECEIVE_PAYMENT", "REP.WORK", "CASH.RECEIVE", "POS.SELL", "OWNER" },
        ["pos.confirmSale"] = new[] { "POS.SELL", "OWNER" },
        ["pos.sales.confirm"] = new[] { "POS.SELL", "OWNER" },
        ["sale.submit"] = new[] { "POS.SELL", "OWNER" },
        ["repair.intake"] = new[] { "REP.INTAKE", "REP.WORK", "OWNER" },
        ["repairs.orders.receive"] = new[] { "REP.INTAKE", "REP.WORK", "OWNER" },
        ["intake.submit"] = new[] { "REP.INTAKE", "REP.WORK", "OWNER" },
        ["repair.update"] = new[] { "REP.WORK", "REP.INTAKE", "OWNER" },
        ["order.update"] = new[] { "REP.WORK", "REP.INTAKE", "OWNER" },
        ["repair.transition"] = new[] { "REP.WORK", "OWNER" },
        ["order.transition"] = new[] { "REP.WORK", "OWNER" },
        ["repairs.orders.transition"] = new[] { "REP.WORK", "OWNER" },
        ["repair.deliver"] = new[] { "REP.DELIVER", "REP.WORK", "OWNER" },
        ["order.deliver"] = new[] { "REP.DELIVER", "REP.WORK", "OWNER" },
        ["repairs.orders.deliver"] = new[] { "REP.DELIVER", "REP.WORK", "OWNER" }
    };

    public static BridgeAuthCheckResult Authorize(
        string messageName,
        DesktopWorkerSessionManager? sessionManager,
        bool isStationRuntimeActive,
        bool isAlreadyEnrolled)
    {
        // Passes a default JsonElement, whose ValueKind is Undefined, so the payload-based drawer
        // rule can never match through this overload.
        return Authorize(
            messageName,
            default,
            sessionManager,
            isStationRuntimeActive,
            isAlreadyEnrolled
        );
    }

    public static BridgeAuthCheckResult Authorize(
        string messageName,
        JsonElement payload,
        DesktopWorkerSessionManager? sessionManager,
        bool isStationRuntimeActive,
        bool isAlreadyEnrolled)
    {
        // With no station runtime and no session manager there is nothing to check against, so
        // every command, including permission-mapped ones, is allowed.
        if (!isStationRuntimeActive && sessionManager is null)
        {
            return BridgeAuthCheckResult.Success;
        }

        if (BootstrapUnauthenticatedCommands.Contains(messageName))
        {
            // First enrollment passes without login; re-enrolling an already enrolled station
            // needs a logged-in worker holding STN.MANAGE, STA.RECOVER or OWNER.
            if (string.Equals(messageName, "station.enroll", StringComparison.Ordinal) && isAlreadyEnrolled)
            {
                var activeSession = sessionManager?.ActiveSession;
                if (activeSession is null ||
                    !activeSession.IsLoggedIn ||
                    activeSession.UserId is null ||
                    activeSession.UserId == Guid.Empty)
                {
                    return new BridgeAuthCheckResult(
                        false,
                        UnauthenticatedErrorCode,
                        "يجب تسجيل دخول العامل على المحطة برمز PIN قبل تنفيذ هذا الأمر.");
                }

                if (!HasAnyPermissionOrOwner(activeSession, new[] { "STN.MANAGE", "STA.RECOVER", "OWNER" }))
                {
                    return new BridgeAuthCheckResult(
                        false,
                        ForbiddenPermissionErrorCode,
                        "صلاحية إعادة إقران المحطة تتطلب مالك النظام أو مدير المحطة.");
                }
            }
            return BridgeAuthCheckResult.Success;
        }

        var session = sessionManager?.ActiveSession;
        // A session counts as authenticated only if it exists, reports IsLoggedIn and has a
        // non-null, non-empty UserId.
        if (session is null || !session.IsLoggedIn || session.UserId is null || session.UserId == Guid.Empty)
        {
            return new BridgeAuthCheckResult(
                false,
                UnauthenticatedErrorCode,
                "يجب تسجيل دخول العامل على المحطة برمز PIN قبل تنفيذ هذا الأمر.");
        }

        // This runs before the table lookup and returns directly. A worker holding only POS.SELL
        // who sends printer.testPage with {"kind":"Drawer"} is allowed, because the kind is
        // compared case-insensitively and the drawer list applies. With {"kind":"label"} the same
        // worker is denied, because the table entry for printer.testPage lacks POS.SELL.
        if (string.Equals(messageName, "printer.testPage", StringComparison.Ordinal) &&
            payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("kind", out var kindElement) &&
            kindElement.ValueKind == JsonValueKind.String &&
            string.Equals(kindElement.GetString(), "drawer", StringComparison.OrdinalIgnoreCase))
        {
            if (!HasAnyPermissionOrOwner(session, CashDrawerPermissions))
            {
                return new BridgeAuthCheckResult(
                    false,
                    ForbiddenPermissionErrorCode,
                    "العامل الحالي لا يملك صلاحية فتح درج النقدية.");
            }
            return BridgeAuthCheckResult.Success;
        }

        // Unmapped commands skip this block and reach the final Success.
        if (CommandRequiredAnyPermissions.TryGetValue(messageName, out var requiredPermissions))
        {
            if (!HasAnyPermissionOrOwner(session, requiredPermissions))
            {
                return new BridgeAuthCheckResult(
                    false,
                    ForbiddenPermissionErrorCode,
                    "العامل الحالي لا يملك الصلاحية المطلوبة لتنفيذ هذا الإجراء.");
            }
        }

        return BridgeAuthCheckResult.Success;
    }

    /// <summary>
    /// Grants access in this order: role code OWNER (any case), then a literal "*" permission, then
    /// any case-insensitive match between held and required permissions. For example, a held
    /// permission "pos.sell" satisfies "POS.SELL". A null or empty permission list denies access
    /// unless the role is OWNER.
    /// </summary>
    private static bool HasAnyPermissionOrOwner(DesktopWorkerSessionContract session, string[] requiredPermissions)
    {
        if (string.Equals(session.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (session.Permissions is null || session.Permissions.Count == 0)
        {
            return false;
        }

        // The wildcard must be exactly "*"; it is checked before the specific names so it grants
        // every command.
        if (session.Permissions.Any(p => p == "*"))
        {
            return true;
        }

        foreach (var req in requiredPermissions)
        {
            if (session.Permissions.Any(p => string.Equals(p, req, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }
}
