/*
 * Drives DesktopBridgeDispatcher.HandleIncomingMessageAsync with hand-built envelope strings and a
 * sender page URL. It then reads both the returned outcome (Accepted, RejectionCode) and the reply
 * JSON it carries. Each test gets a fresh BridgeTestStation from CreateAsync and disposes it, so
 * no dispatcher or store state passes between tests or theory rows. The allow-list test reads the
 * dispatcher's private table by reflection, so it follows that table as it changes.
 */
using System.Reflection;
using System.Text.Json;
using Dratelin.Desktop.Runtime.Bridge;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// The checks every web message passes through DesktopBridgeDispatcher.HandleIncomingMessageAsync
/// before any handler runs, each refusal once, and the replies the page gets back.
/// </summary>
public sealed class BridgeEnvelopeTests
{
    /// <summary>
    /// The embedded page's address, passed as the sender argument; it matches
    /// BridgeTestStation.Sender. The row for a bad origin field keeps this sender and changes only
    /// the envelope's own origin, so the two origin checks are told apart.
    /// </summary>
    private const string Trusted = "https://app.dratelin.local/operations/operations-embed.html";

    /// <summary>
    /// Most rows change one argument of a passing shell.load query: the sender, payload, schema,
    /// channel, origin, name or purpose. The last row sends an allowed, well-formed queue.list and
    /// is refused only because no worker has logged in on the default station.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example", "shell.load", "workspace.query", "{}", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_UNTRUSTED_ORIGIN")]
    [InlineData(Trusted, "shell.load", "workspace.query", "OVERSIZE", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_PAYLOAD_TOO_LARGE")]
    [InlineData(Trusted, "shell.load", "workspace.query", "[1", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_MALFORMED_ENVELOPE")]
    [InlineData(Trusted, "shell.load", "workspace.query", "{}", "2.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_UNSUPPORTED_SCHEMA")]
    [InlineData(Trusted, "shell.load", "workspace.query", "{}", "1.0", "other.channel", "https://app.dratelin.local", "BRIDGE_INVALID_CHANNEL")]
    [InlineData(Trusted, "shell.load", "workspace.query", "{}", "1.0", "dratelin.operations.bridge", "https://evil.example", "BRIDGE_UNTRUSTED_ORIGIN")]
    [InlineData(Trusted, "host.readFile", "workspace.query", "{}", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_COMMAND_NOT_ALLOWED")]
    [InlineData(Trusted, "shell.load", "workspace.command", "{}", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_INVALID_PURPOSE")]
    [InlineData(Trusted, "orders.search", "workspace.query", """{"filter":{"query":["..\\..\\station-keyset.v1.json"]}}""", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_FORBIDDEN_HOST_PROBE")]
    [InlineData(Trusted, "queue.list", "workspace.query", "{}", "1.0", "dratelin.operations.bridge", "https://app.dratelin.local", "BRIDGE_WORKER_NOT_AUTHENTICATED")]
    public async Task Refuses_each_failed_check_with_its_code(string sender, string name, string purpose, string payload, string schema, string channel, string origin, string expectedCode)
    {
        // The default station is enrolled, uses the station-service overload and has no logged-in
        // worker, which the last row depends on.
        using var station = await BridgeTestStation.CreateAsync();
        // Two payload values are markers, not JSON. OVERSIZE wraps a note of 70,000 'x' characters
        // to go past the size limit, using Envelope's default schema, channel and origin, which
        // equal the row's. The value [1 is posted bare, with no envelope around it, so parsing
        // fails.
        var message = payload switch
        {
            "OVERSIZE" => BridgeTestStation.Envelope(name, purpose, $$"""{"note":"{{new string('x', 70_000)}}"}"""),
            "[1" => "[1",
            _ => BridgeTestStation.Envelope(name, purpose, payload, schema, channel, origin)
        };

        var outcome = await station.Dispatcher.HandleIncomingMessageAsync(message, sender);

        Assert.False(outcome.Accepted);
        Assert.Equal(expectedCode, outcome.RejectionCode);
        // A refusal still returns a parseable reply on the bridge channel: status rejected,
        // accepted false, the same code as errorCode, a non-blank Arabic message and no payload
        // property at all.
        using var reply = JsonDocument.Parse(outcome.ResponseJson);
        Assert.Equal("dratelin.operations.bridge", reply.RootElement.GetProperty("channel").GetString());
        Assert.Equal("rejected", reply.RootElement.GetProperty("status").GetString());
        Assert.False(reply.RootElement.GetProperty("accepted").GetBoolean());
        Assert.Equal(expectedCode, reply.RootElement.GetProperty("errorCode").GetString());
        Assert.False(string.IsNullOrWhiteSpace(reply.RootElement.GetProperty("messageAr").GetString()));
        Assert.False(reply.RootElement.TryGetProperty("payload", out _));
    }

    [Fact]
    public async Task Theme_change_posted_as_a_json_string_is_dispatched_and_raises_ThemeChanged()
    {
        using var station = await BridgeTestStation.CreateAsync();
        string? raisedTheme = null;
        station.Dispatcher.ThemeChanged += theme => raisedTheme = theme;
        // Serializing a string yields a quoted, escaped JSON string literal, so this posts the
        // envelope wrapped as a string. The accepted outcome shows the dispatcher unwraps it
        // before running its checks.
        var posted = JsonSerializer.Serialize(BridgeTestStation.Envelope("theme.sync", "workspace.command", """{"theme":"dark"}"""));

        var outcome = await station.Dispatcher.HandleIncomingMessageAsync(posted, Trusted);

        Assert.True(outcome.Accepted);
        Assert.Null(outcome.RejectionCode);
        Assert.Equal("dark", raisedTheme);
        using var reply = JsonDocument.Parse(outcome.ResponseJson);
        // Envelope builds the correlation id as c- plus the message name, and the reply echoes it
        // unchanged.
        Assert.Equal("c-theme.sync", reply.RootElement.GetProperty("correlationId").GetString());
        Assert.Equal("theme.sync", reply.RootElement.GetProperty("messageName").GetString());
        Assert.Equal("ok", reply.RootElement.GetProperty("status").GetString());
        Assert.Equal("dark", reply.RootElement.GetProperty("payload").GetProperty("theme").GetString());
    }

    [Fact]
    public async Task A_handler_exception_becomes_the_fixed_arabic_error_without_detail()
    {
        // printer.saveMapping goes through the workspace-store composition, where every station
        // service is null.
        using var station = await BridgeTestStation.CreateAsync(workspaceMode: true);

        // paperWidthMm is a string where a width is expected; the test relies on that making the
        // handler throw.
        var outcome = await station.Dispatcher.HandleIncomingMessageAsync(
            BridgeTestStation.Envelope("printer.saveMapping", "workspace.command", """{"paperWidthMm":"wide"}"""), Trusted);

        Assert.False(outcome.Accepted);
        using var reply = JsonDocument.Parse(outcome.ResponseJson);
        Assert.Equal("error", reply.RootElement.GetProperty("status").GetString());
        Assert.Equal("تعذر تنفيذ أمر الجسر المحلي بأمان.", reply.RootElement.GetProperty("messageAr").GetString());
        // Neither the exception type nor its text may reach the page, checked against the raw
        // reply text rather than a single property.
        Assert.DoesNotContain("Exception", outcome.ResponseJson);
        Assert.False(reply.RootElement.TryGetProperty("payload", out _));
    }

    /// <summary>
    /// Walks the class's own allow-list: every allowed name, with its purpose, passes the checks
    /// (the workspace-store composition authorizes every name) and reaches a handler instead of
    /// the final not-allowed fallback.
    /// </summary>
    [Fact]
    public async Task Every_allowed_message_name_reaches_a_handler()
    {
        using var station = await BridgeTestStation.CreateAsync(workspaceMode: true);
        // Reads the private static allow-list by reflection. Renaming the field or changing its
        // type makes GetField return null or the cast throw, failing the test before any message
        // is sent.
        var table = (Dictionary<string, string>)typeof(DesktopBridgeDispatcher)
            .GetField("AllowedMessagePurposes", BindingFlags.NonPublic | BindingFlags.Static)!
            .GetValue(null)!;

        var unreached = new List<string>();
        foreach (var (name, purpose) in table)
        {
            var outcome = await station.Dispatcher.HandleIncomingMessageAsync(BridgeTestStation.Envelope(name, purpose), Trusted);
            using var reply = JsonDocument.Parse(outcome.ResponseJson);
            var status = reply.RootElement.GetProperty("status").GetString();
            // A handler reply with status error still counts as reached. A name is marked
            // unreached only when the checks refuse it or the not-allowed fallback code appears
            // anywhere in the reply.
            if (status == "rejected" || outcome.ResponseJson.Contains("BRIDGE_COMMAND_NOT_ALLOWED", StringComparison.Ordinal))
            {
                unreached.Add(name);
            }
        }

        // Pins the table at 84 entries, so adding or removing an allowed name means updating this
        // count.
        Assert.Equal(84, table.Count);
        Assert.Empty(unreached);
    }
}
