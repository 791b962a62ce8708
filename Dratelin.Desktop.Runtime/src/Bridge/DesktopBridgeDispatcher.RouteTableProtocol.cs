using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dratelin.Contracts;
#if DESKTOP_BRIDGE_ROUTE_TABLE_PROTOCOL
using Dratelin.Desktop.Runtime.Platform;
#endif
using Dratelin.Desktop.Runtime.Storage;
#if DESKTOP_BRIDGE_ROUTE_TABLE_PROTOCOL
using Dratelin.Desktop.Runtime.Support;
#endif

namespace Dratelin.Desktop.Runtime.Bridge;

#if DESKTOP_BRIDGE_ROUTE_TABLE_PROTOCOL
/// <summary>
/// Routes exact allow-listed route keys (never guessed paths).
/// </summary>
public sealed class DesktopBridgeDispatcher
{
    private static readonly TimeSpan DispatchTimeout = TimeSpan.FromSeconds(25);

    public async Task<object> DispatchForNativeHostAsync(object request)
    {
        var outcome = await DispatchCoreAsync(request).ConfigureAwait(false);
        return new { ok = outcome.Accepted, error = outcome.RejectionCode, json = outcome.ResponseJson };
    }

    /// <summary>Console and non-native probes may still use the bool+string completion shape.</summary>
    public async Task<(bool Ok, string Json)> DispatchForResultResolveAsync(object request)
    {
        var outcome = await DispatchCoreAsync(request).ConfigureAwait(false);
        return (outcome.Accepted, outcome.ResponseJson);
    }

    private async Task<BridgeDispatchOutcome> DispatchCoreAsync(object request)
    {
        object raw = request;
        JsonElement root = default;
        if (raw is JsonElement element)
        {
            // Cloning detaches the element from the document that owns it, so root stays readable
            // after the caller disposes that document.
            root = element.DeepClone();
        }
        else if (request is not null)
        {
            // Any other request object is serialized to JSON once. If serialization throws, root
            // stays default (Undefined), and the check below turns that into BadRequest.
            try { root = JsonSerializer.SerializeToElement(request).DeepClone(); }
            catch { root = default; }
        }

        // Only a JSON object can carry the "route" and "body" properties. Arrays, scalars, null
        // and a failed serialization are all rejected here.
        if (root.ValueKind == JsonValueKind.Undefined || root.ValueKind != JsonValueKind.Object)
        {
            return WrapError(RouteErrorCode.BadRequest);
        }

        var routeProbe = TryProbeRoute(root);
        // A non-null outcome ends dispatch early. This covers a missing route, an unreadable
        // route, a route not on the list, or a deferred route.
        if (routeProbe.Outcome is BridgeDispatchOutcome pre)
        {
            return pre;
        }

        var exactRoute = routeProbe.Route;
        JsonElement? body = null;
        if (root.TryGetProperty("body", out var bodyEl))
        {
            // The body is cloned on its own, so it stays usable after root goes out of scope.
            body = bodyEl.DeepClone();
        }

        // The using scope lasts until the method returns, so this probe is held through the read,
        // the write and the runtime fallback below. When it is not accepted, every route goes
        // straight to the runtime path.
        using var stateCapacityProbe = NativeSingle.TryLocalStateGlobalSingleSegmentTake();
        if (exactRoute is not null && stateCapacityProbe.Accepted)
        {
            var classification = RouteTable.Classify(exactRoute.Value);
            if (classification.IsSideEffectRead)
            {
                var readOutcome = await TryExecuteSideEffectReadAsync(exactRoute.Value).ConfigureAwait(false);
                // A null result means this route has no local handler, so dispatch falls through
                // to the runtime.
                if (readOutcome is not null)
                {
                    return readOutcome;
                }
            }
            else if (classification.IsAuthoritativeDesktopDataWrite)
            {
                var writeOutcome = await TryExecuteAuthoritativeWriteAsync(exactRoute.Value, body).ConfigureAwait(false);
                if (writeOutcome is not null)
                {
                    return writeOutcome;
                }
            }
        }

        // The original request is passed on, not the cloned root, so the runtime sees the caller's
        // own object type.
        var task = ExecuteRouteContractAsync(raw);
        // WhenAny does not cancel the losing task. After a timeout, the route keeps running in the
        // background, and its result is dropped.
        if (await Task.WhenAny(task, Task.Delay(DispatchTimeout)).ConfigureAwait(false) != task)
        {
            return WrapError(RouteErrorCode.OperationTimeout);
        }

        var result = await task.ConfigureAwait(false);
        var json = JsonSerializer.Serialize(result);
        // Accepted is the inverse of HasError. The rejection code is set only when the envelope
        // carries an error.
        return new BridgeDispatchOutcome(!result.HasError, result.HasError ? result.Error!.Code : null, json);
    }

    private (BridgeDispatchOutcome? Outcome, RouteIdentity? Route) TryProbeRoute(JsonElement root)
    {
        if (!root.TryGetProperty("route", out var routeEl))
        {
            return (WrapError(RouteErrorCode.UnsupportedRoute), null);
        }

        var routeProbe = JsonSerializer.Deserialize<BridgeRouteKey>(routeEl);
        if (routeProbe is null)
        {
            return (WrapError(RouteErrorCode.UnsupportedRoute), null);
        }

        var exactRoute = routeProbe.ToRouteIdentity();
        if (!RouteTable.TryValidateExactRoute(exactRoute, out _))
        {
            return (WrapError(RouteErrorCode.UnsupportedRoute), null);
        }

        var classification = RouteTable.Classify(exactRoute);
        // A deferred route is still returned with its identity, but the caller stops on the
        // outcome before the body is read.
        if (classification.GetState() == RouteTableState.Deferred)
        {
            return (WrapDeferred(RouteErrorCode.UnsupportedRoute, classification.DeferredReason), exactRoute);
        }

        return (null, exactRoute);
    }

    private static BridgeDispatchOutcome WrapError(RouteErrorCode code)
    {
        typed_error error = new typed_error(route_error.Create(code));
        result_envelope envelope = result_envelope.Err(error);
        string json = JsonSerializer.Serialize(envelope);
        return new BridgeDispatchOutcome(false, error.YarErrorCode, json);
    }

    private static BridgeDispatchOutcome WrapDeferred(RouteErrorCode code, string? deferredReason)
    {
        typed_value body;
        // The reason goes into the error details only when it has visible text. Otherwise an empty
        // value is sent.
        if (!string.IsNullOrWhiteSpace(deferredReason))
        {
            body = new typed_value(new Dictionary<string, object?> { ["reason"] = deferredReason });
        }
        else
        {
            body = new typed_value();
        }

        object details = new
        {
            detail = RouteErrorCatalog.LookupMessage(code),
            body
        };
        typed_error error = new typed_error(route_error.Create(code, "kind=DeferredRoute", details));
        result_envelope envelope = result_envelope.Err(error);
        string json = JsonSerializer.Serialize(envelope);
        return new BridgeDispatchOutcome(false, error.YarErrorCode, json);
    }

    private async Task<result_envelope> ExecuteRouteContractAsync(object request)
    {
        // The dynamic cast makes overload resolution happen at run time, based on the request's
        // actual type.
        return await DesktopRuntime.ExecuteRouteAsync((dynamic)request).ConfigureAwait(false);
    }

    /// <summary>
    /// Evaluates PoS pricing for a guarded sale payload.
    /// The expected cached hash is checked before the evaluated totals are trusted.
    /// </summary>
    public PosBridgeEvaluatedResult? TryEvaluatePosGuardedSaleFromCurrentPayload(JsonElement body, long? serverOfflineStaffCapPercent)
    {
        if (!PosGuardedSaleRequestParser.TryParse(body, out var parsed) || parsed is null)
        {
            return null;
        }

        // The hash is checked before evaluation, so totals are never computed for a payload that
        // differs from the cached one.
        var hashOk = PosGuardedSaleRequestParser.TryVerifyPayloadMatchesCachedHash(parsed, parsed.ExpectedPayloadHash);
        if (!hashOk)
        {
            return null;
        }

        var outcome = PosGuardedSaleRequestParser.TryEvaluate(parsed, serverOfflineStaffCapPercent);
        // Any evaluation that is missing, fails the floor check or falls below the floor gives
        // null. Nothing partial is returned.
        if (outcome is null || !outcome.PriceFloorOk || outcome.BelowPriceFloor)
        {
            return null;
        }

        return new PosBridgeEvaluatedResult(
            outcome.EvaluationPayload,
            outcome.SubtotalMinor,
            outcome.GrandTotalMinor,
            outcome.PhysicalCashPaidMinor,
            AnyBelowPriceFloor: false,
            parsed.Lines,
            parsed.PaymentMethod,
            parsed.CustomerName,
            parsed.CustomerPhone,
            parsed.BranchId,
            outcome.LinesGrossMinor,
            outcome.LinesDiscountTotalMinor,
            outcome.CartDiscountMinor,
            outcome.TaxAmountMinor);
    }

    private async Task<BridgeDispatchOutcome?> TryExecuteSideEffectReadAsync(RouteIdentity route)
    {
        // The shared read gate is held for the whole switch and is released asynchronously when
        // the method returns.
        await using var lease = await NativeSingle.AcquireSharedReadGateAsync().ConfigureAwait(false);
        // Only these six group and operation pairs are served locally. Any other read gives null
        // and goes to the runtime.
        typed_value body = route.Group switch
        {
            RouteGroup.Metadata when route.OperationName == "listLocalLedger" => await DesktopRuntime.ExecuteClassifiedSideEffectReadAsync(route).ConfigureAwait(false),
            RouteGroup.Metadata when route.OperationName == "listPosCachedLineCandidates" => await DesktopRuntime.ExecuteClassifiedSideEffectReadAsync(route).ConfigureAwait(false),
            RouteGroup.Metadata when route.OperationName == "listCatalogForPosShell" => await DesktopRuntime.ExecuteClassifiedSideEffectReadAsync(route).ConfigureAwait(false),
            RouteGroup.Metadata when route.OperationName == "listRetailShellSnapshot" => await DesktopRuntime.ExecuteClassifiedSideEffectReadAsync(route).ConfigureAwait(false),
            RouteGroup.Auth when route.OperationName == "getOfflineSaleEligibilityFacts" => await DesktopRuntime.ExecuteClassifiedSideEffectReadAsync(route).ConfigureAwait(false),
            RouteGroup.Cloud when route.OperationName == "getBridgeIntegrationStatus" => await DesktopRuntime.ExecuteClassifiedSideEffectReadAsync(route).ConfigureAwait(false),
            _ => null,
        };

        if (body is null)
        {
            return null;
        }

        return NativeRuntime.WrapOkWithJson(body);
    }

    private async Task<BridgeDispatchOutcome?> TryExecuteAuthoritativeWriteAsync(RouteIdentity route, JsonElement? body)
    {
        // Only these two payment operations are written locally under write ownership. Every other
        // write returns null and falls back to the runtime.
        if (route.OperationName == "recordCreditSupplierPayment" || route.OperationName == "recordCreditSettlementPayment")
        {
            await using var ownership = await NativeSingle.AcquireWriteOwnershipAsync().ConfigureAwait(false);
            // A missing or non-object body reaches the write as a null payload. It is not rejected
            // here.
            JsonObject? payload = body is not null && body.Value.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(body.Value.GetRawText())?.AsObject()
                : null;
            typed_value output = await DesktopRuntime.ExecuteClassifiedSideEffectWriteAsync(route, payload).ConfigureAwait(false);
            return NativeRuntime.WrapOkWithJson(output);
        }

        return null;
    }
}
#endif

/// <summary>
/// ResponseJson is always filled, for both success and rejection.
/// </summary>
public sealed record BridgeDispatchOutcome(bool Accepted, string? RejectionCode, string ResponseJson);

/// <summary>
/// Derived POS evaluation state passed from the dispatcher into the native commit.
/// </summary>
public sealed record PosBridgeEvaluatedResult(
    object EvaluationPayload,
    long SubtotalMinor,
    long GrandTotalMinor,
    long PhysicalCashPaidMinor,
    bool AnyBelowPriceFloor,
    IReadOnlyList<LocalPosSaleLineInput> SaleLines,
    string PaymentMethod,
    string? CustomerName,
    string? CustomerPhone,
    Guid BranchId,
    long LinesGrossMinor = 0,
    long LinesDiscountTotalMinor = 0,
    long CartDiscountMinor = 0,
    long TaxAmountMinor = 0);
