/*
 * Declares the static tables the bridge dispatcher works from and two of its handlers. One table
 * maps each allowed message name to exactly one of two purposes, "workspace.query" or
 * "workspace.command", and a second holds literal text fragments tied to host paths and key
 * material. A static helper reads a JSON object for a price-floor override flag. The preferences
 * handler persists the preferences object, raises a theme event when a theme is named, and returns
 * the preferences as its result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Dratelin.Contracts.Common;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Inventory;
using Dratelin.Contracts.Pos;
using Dratelin.Contracts.Purchasing;
using Dratelin.Contracts.Repairs;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Sync;

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// Desktop bridge dispatcher: validates inbound messages and refuses unknown operations.
/// </summary>
public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read.
    /// UnsafeRelaxedJsonEscaping leaves non-ASCII and HTML-sensitive characters unescaped in the
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive, so "Shell.load" would not match
    /// "shell.load". Entries use indexer assignment, so a repeated key would silently replace the
    /// earlier value instead of throwing when the type initializes.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedMessagePurposes = new(StringComparer.Ordinal)
    {
        ["shell.load"] = "workspace.query",
        ["orders.search"] = "workspace.query",
        ["station.status"] = "workspace.query",
        ["station.diagnostics"] = "workspace.query",
        ["station.sessionStatus"] = "workspace.query",
        ["theme.sync"] = "workspace.command",
        ["context.switchBranch"] = "workspace.command",
        ["intake.submit"] = "workspace.command",
        ["preferences.save"] = "workspace.command",
        ["document.printSample"] = "workspace.command",
        ["document.printSnapshot"] = "workspace.command",
        ["worker.login"] = "workspace.command",
        ["worker.switch"] = "workspace.command",
        ["worker.current"] = "workspace.query",
        ["worker.list"] = "workspace.query",
        ["lease.status"] = "workspace.query",
        ["lease.apply"] = "workspace.command",
        ["time.check"] = "workspace.query",
        ["voucher.reprint"] = "workspace.command",
        ["voucher.allocate"] = "workspace.command",
        ["repair.receivePayment"] = "workspace.command",
        ["repair.intake"] = "workspace.command",
        ["repair.update"] = "workspace.command",
        ["repair.transition"] = "workspace.command",
        ["repair.deliver"] = "workspace.command",
        ["repair.get"] = "workspace.query",
        ["repair.list"] = "workspace.query",
        ["sale.submit"] = "workspace.command",
        ["pos.confirmSale"] = "workspace.command",
        ["attachment.stage"] = "workspace.command",
        ["draft.load"] = "workspace.query",
        ["draft.save"] = "workspace.command",
        ["draft.clear"] = "workspace.command",
        ["order.get"] = "workspace.query",
        ["order.deliver"] = "workspace.command",
        ["order.update"] = "workspace.command",
        ["order.transition"] = "workspace.command",
        ["queue.list"] = "workspace.query",
        ["stock.allocated"] = "workspace.query",
        ["station.enroll"] = "workspace.command",
        ["printer.list"] = "workspace.query",
        ["printer.getMapping"] = "workspace.query",
        ["printer.saveMapping"] = "workspace.command",
        ["printer.printDocument"] = "workspace.command",
        ["printer.printLabel"] = "workspace.command",
        ["printer.kickDrawer"] = "workspace.command",
        ["printer.testPage"] = "workspace.command",
        ["dashboard.overview"] = "workspace.query",
        ["pos.overview"] = "workspace.query",
        ["pos.catalog.lookup"] = "workspace.query",
        ["pos.cart.evaluate"] = "workspace.query",
        ["pos.sales.list"] = "workspace.query",
        ["pos.sales.detail"] = "workspace.query",
        ["pos.sales.confirm"] = "workspace.command",
        ["repairs.orders.list"] = "workspace.query",
        ["repairs.orders.detail"] = "workspace.query",
        ["repairs.orders.receive"] = "workspace.command",
        ["repairs.orders.transition"] = "workspace.command",
        ["repairs.orders.deliver"] = "workspace.command",
        ["inventory.overview"] = "workspace.query",
        ["inventory.items.list"] = "workspace.query",
        ["sync.conflicts.list"] = "workspace.query",
        ["sync.conflicts.resolve"] = "workspace.command",
        ["sync.triggerNow"] = "workspace.command",
        ["crm.customers.list"] = "workspace.query",
        ["crm.customers.paged"] = "workspace.query",
        ["crm.customers.duplicates"] = "workspace.query",
        ["crm.devices.list"] = "workspace.query",
        ["crm.catalog.snapshot"] = "workspace.query",
        ["cash.boxes.list"] = "workspace.query",
        ["cash.shifts.list"] = "workspace.query",
        ["cash.transfers.list"] = "workspace.query",
        ["cash.receivables.list"] = "workspace.query",
        ["cash.journal.dashboard"] = "workspace.query",
        ["cash.ledger.view"] = "workspace.query",
        ["purchasing.overview"] = "workspace.query",
        ["purchasing.suppliers.list"] = "workspace.query",
        ["purchasing.purchases.list"] = "workspace.query",
        ["org.branches.list"] = "workspace.query",
        ["search.global"] = "workspace.query",
        ["approvals.supervisors.list"] = "workspace.query",
        ["repairs.quotes.list"] = "workspace.query",
        ["repairs.receipts.list"] = "workspace.query",
        ["repairs.parts.list"] = "workspace.query"
    };

    /// <summary>
    /// The fragments are a file URL scheme, the Win32 \\?\ path prefix, parent-directory steps in
    /// both separator styles, and key or database-export terms. Every letter in them is lowercase.
    /// </summary>
    private static readonly string[] ForbiddenHostProbeTokens =
    {
        "file://",
        "\\\\?\\",
        "../",
        "..\\",
        "station-keyset",
        "dpapi",
        "sqlcipher_export",
        "attach database"
    };

    /// <summary>
    /// Scans every property of the object, so a match on any qualifying property is enough and
    /// duplicate names cannot cancel one another. For example, {"HasPriceFloorOverride":"TRUE"}
    /// returns true, while {"approvePriceFloorOverride":1} returns false because a number is
    /// neither JSON true nor a string.
    /// </summary>
    internal static bool IsPriceFloorOverrideRequested(JsonElement obj)
    {
        // Arrays, strings, null and other non-object values can carry no flag, so they count as no
        // override.
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in obj.EnumerateObject())
        {
            // Either of the two names counts, and both are compared without regard to case.
            if (property.Name.Equals("approvePriceFloorOverride", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("hasPriceFloorOverride", StringComparison.OrdinalIgnoreCase))
            {
                if (property.Value.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                // bool.TryParse ignores case and surrounding whitespace, so " True " passes. "yes"
                // and "1" fail, and so does an explicit "false".
                if (property.Value.ValueKind == JsonValueKind.String &&
                    bool.TryParse(property.Value.GetString(), out var parsed) &&
                    parsed)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the preferences either wrapped in an "input" object or as the payload itself. The
    /// payload must be a JSON object, because JsonElement.TryGetProperty throws
    /// InvalidOperationException on any other kind of value.
    /// </summary>
    private async Task<object> SaveStationWorkspacePreferencesAsync(JsonElement payload, CancellationToken ct)
    {
        // The payload itself is used when "input" is missing or is present but not an object, such
        // as a string or null.
        var preferenceSource = payload.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Object
            ? input
            : payload;
        var isObject = preferenceSource.ValueKind == JsonValueKind.Object;
        var rawJson = isObject ? preferenceSource.GetRawText() : "{}";

        // The store is optional. When it is null, nothing is persisted, but the theme event and
        // the returned result still happen.
        if (_stationStore is not null && isObject)
        {
            await _stationStore.SaveWorkspacePreferencesJsonAsync(rawJson, ct).ConfigureAwait(false);
        }

        // The theme event fires only after the save has finished, so subscribers react to
        // preferences that are already stored. A missing, non-string, empty or whitespace-only
        // theme raises no event.
        if (isObject &&
            preferenceSource.TryGetProperty("themePreference", out var theme) &&
            theme.ValueKind == JsonValueKind.String)
        {
            var themePreference = theme.GetString();
            if (!string.IsNullOrWhiteSpace(themePreference))
            {
                // The null-conditional call lets the method run when no handler is subscribed.
                ThemeChanged?.Invoke(themePreference);
            }
        }

        // Re-parsing the raw text yields an element backed by its own document, so the result does
        // not depend on the lifetime of the inbound payload. A non-object source returns an empty
        // anonymous object, which serializes as {}.
        return isObject
            ? (object)JsonSerializer.Deserialize<JsonElement>(rawJson, JsonOptions)
            : new { };
    }

    /// <summary>
    /// Array.Empty returns a shared cached instance, so the field allocates nothing and holds no
    /// entries.
    /// </summary>
    private static readonly object[] DefaultDesktopNavigationItems =
        Array.Empty<object>();
}
