/*
 * Re-prices a point-of-sale cart from a JSON payload against the station's locally stored
 * catalogue, and checks supervisor approval for sales below a price floor. EvaluateCartAsync
 * matches each line to a catalogue part and applies line discounts. It then spreads one cart
 * discount, and afterwards the optional tax, over the lines by largest remainder, checks each line
 * against its floor and works out the cash tendered. BuildQueuedPosSalePayloadJson removes
 * approval and credential fields from a sale payload and adds approval back only for a verified
 * approver. VerifySupervisorOverrideWithApproverAsync checks a supervisor PIN against the station
 * store, counting failures toward a timed lockout. The JSON read helpers at the end are shared by
 * all these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Rules;
using Dratelin.Rules.Security;
using SaleFloorRules = Dratelin.Rules.SalePriceFloor;

#nullable enable

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// Desktop-native PoS cart / tender re-evaluation: line and cart discounts,
/// optional tax, pro-rata distribution with largest-remainder reconciliation,
/// AwayFromZero rounding and <c>SalePriceFloor.Evaluate</c> per line.
/// </summary>
public static class DesktopPosBridgeEvaluator
{
    /// <summary>Failed supervisor PIN attempts before a temporary lockout.</summary>
    public const int MaxSupervisorAttempts = 5;

    /// <summary>
    /// Works in stages: one pass over the lines, then a pro-rata pass for the cart discount, then
    /// one for the tax on what remains, then the floor checks and the tender. Money is kept as long
    /// minor units and quantities as decimal. Every product with a quantity or a percentage is
    /// rounded to a whole minor unit with AwayFromZero. A null store leaves the branch and
    /// catalogue empty, so every line is priced from the payload and has no floor.
    /// </summary>
    public static async Task<PosBridgeEvaluatedResult> EvaluateCartAsync(
        EncryptedLocalStationStore stationStore,
        JsonElement payload,
        CancellationToken ct)
    {
        var branch = stationStore is null ? null : await stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false);
        var snapshotParts = stationStore is null
            ? Array.Empty<Dratelin.Contracts.Stations.SnapshotPartDto>()
            : await stationStore.ListCatalogPartsAsync(null, int.MaxValue, ct).ConfigureAwait(false);
        // ToDictionary throws on a duplicate PartId or on a PartCode that differs only in case.
        // The whole catalogue is listed, so every catalogued part keeps its catalogue price and floor.
        var partsById = snapshotParts.ToDictionary(p => p.PartId);
        var partsByCode = snapshotParts.ToDictionary(p => p.PartCode, StringComparer.OrdinalIgnoreCase);

        // A missing branch or a blank currency falls back to "EGP". A missing or non-positive
        // minor unit scale falls back to 2, and the scale is only passed on to the floor
        // evaluation.
        var currencyCode = !string.IsNullOrWhiteSpace(branch?.CurrencyCode) ? branch.CurrencyCode : "EGP";
        var scale = branch?.MinorUnitScale > 0 ? branch.MinorUnitScale : 2;

        // The stored branch id is used unless input.branchId holds a valid GUID string. With no
        // profile and no such field, the id is Guid.Empty.
        var branchId = branch?.BranchId ?? Guid.Empty;
        // Fields are read from payload.input when it is an object, otherwise from the payload
        // itself, so both wrapped and flat payloads are accepted.
        var input = payload.TryGetProperty("input", out var inputEl) && inputEl.ValueKind == JsonValueKind.Object
            ? inputEl
            : payload;
        if (input.TryGetProperty("branchId", out var bEl) && bEl.ValueKind == JsonValueKind.String && Guid.TryParse(bEl.GetString(), out var parsedBranch))
        {
            branchId = parsedBranch;
        }

        // "lines" wins over "items". If neither is an array, the cart has no lines and every total
        // stays zero.
        var rawLines = GetArrayProperty(input, "lines") ?? GetArrayProperty(input, "items");

        var lineRows = new List<PreCartLine>();
        // subLine sums the gross line amounts, lineDiscSum the line discounts and preCartSum the
        // amounts after line discounts. preCartSum is the base for the cart discount.
        long subLine = 0;
        long lineDiscSum = 0;
        long preCartSum = 0;
        var i = 0;

        if (rawLines is { ValueKind: JsonValueKind.Array })
        {
            foreach (var row in rawLines.Value.EnumerateArray())
            {
                // A missing, non-numeric or non-positive quantity counts as 1. Fractional
                // quantities are kept as they are.
                var quantity = ReadDecimal(row, "quantity") ?? 1m;
                if (quantity <= 0m) quantity = 1m;

                var variantId = ReadStr(row, "variantId", "partId");
                var partCode = ReadStr(row, "partCode", "sku");
                SnapshotPartDto? snapshotPart = null;
                // The part GUID is tried first. The case-insensitive part code is used only when
                // the id is not a GUID or is not in the catalogue.
                if (Guid.TryParse(variantId, out var partGuid))
                {
                    partsById.TryGetValue(partGuid, out snapshotPart);
                }

                if (snapshotPart is null && !string.IsNullOrWhiteSpace(partCode))
                {
                    partsByCode.TryGetValue(partCode, out snapshotPart);
                }

                // A catalogued line starts from the catalogue selling price. An unmatched line
                // starts from the row's own price, or 0 when the row has none.
                var basePriceMinor = snapshotPart is not null ? snapshotPart.SellingPriceMinor : (ReadLong(row, "customUnitPriceMinor", "unitPriceMinor") ?? 0);
                // The floor is the catalogue floor when positive, otherwise the catalogue selling
                // price. Unmatched lines get 0, which later means no floor.
                var floorMinor = snapshotPart is not null ? (snapshotPart.FloorPriceMinor > 0 ? snapshotPart.FloorPriceMinor : snapshotPart.SellingPriceMinor) : 0;

                var customUnitPrice = ReadLong(row, "customUnitPriceMinor", "unitPriceMinor") ?? basePriceMinor;
                // The catalogue price is used only when the line is catalogued and the row gives
                // no price; otherwise the row price is used, clamped at zero. A row price below
                // the catalogue price is accepted here and only shows up in the floor check.
                // Example: catalogue 1000, floor 800, row 700 gives unit 700, which is flagged
                // later.
                var effectiveUnitMinor = snapshotPart is not null && ReadLong(row, "customUnitPriceMinor", "unitPriceMinor") is null
                    ? basePriceMinor
                    : Math.Max(0, customUnitPrice);

                // Example: unit 333 times quantity 1.5 is 499.5, which rounds to 500.
                var grossMinor = (long)decimal.Round(effectiveUnitMinor * quantity, 0, MidpointRounding.AwayFromZero);

                var discountKind = ReadStr(row, "discountKindCode", "lineDiscountKindCode") ?? "NONE";
                var discountInput = ReadDecimal(row, "discountInputValue", "lineDiscountInputValue") ?? 0m;
                var lineDiscMinor = ComputeDiscountMinor(grossMinor, discountKind, discountInput);
                var afterLineDiscMinor = Math.Max(0, grossMinor - lineDiscMinor);

                // An unmatched line keeps its parsed GUID. When its id is missing or not a GUID,
                // it gets a new random GUID on every evaluation. The SKU falls back to a 1-based
                // "SKU-n" from the line position.
                var resolvedPartId = snapshotPart?.PartId ?? (partGuid != Guid.Empty ? partGuid : Guid.NewGuid());
                var resolvedSku = snapshotPart?.PartCode ?? partCode ?? $"SKU-{i + 1}";
                var resolvedName = snapshotPart?.DisplayName ?? ReadStr(row, "customTitleAr", "partNameAr", "itemNameAr") ?? "صنف نقطة البيع";

                var serial = ReadStr(row, "serialOrImei", "serialNumber");

                var lineKindCode = ReadStr(row, "lineKindCode") ?? "CATALOG_VARIANT";
                var serviceTypeId = ReadStr(row, "serviceTypeId");

                subLine += grossMinor;
                lineDiscSum += lineDiscMinor;
                preCartSum += afterLineDiscMinor;

                lineRows.Add(new PreCartLine(i, lineKindCode, resolvedPartId, serviceTypeId, serial, resolvedSku, resolvedName, quantity, effectiveUnitMinor, grossMinor, discountKind, discountInput, lineDiscMinor, afterLineDiscMinor, floorMinor));
                i++;
            }
        }

        var cartDiscKind = ReadStr(input, "cartDiscountKindCode") ?? "NONE";
        var cartDiscInput = ReadDecimal(input, "cartDiscountInputValue") ?? 0m;
        // The cart discount is taken from the total after line discounts, and ComputeDiscountMinor
        // caps it at that total.
        var cartDiscMinor = ComputeDiscountMinor(preCartSum, cartDiscKind, cartDiscInput);

        // Each line's share is weighted by its amount after line discount. The shares add up to
        // cartDiscMinor whenever some line has a positive weight.
        var proratedCartDiscounts = DistributeProRata(cartDiscMinor, lineRows.Select(l => (l.Index, l.AfterLineDiscMinor)).ToArray());
        var subTotalAfter = Math.Max(0, preCartSum - cartDiscMinor);
        var taxPct = ReadDecimal(input, "optionalTaxPercent") ?? 0m;
        // Tax is charged on the subtotal after both discounts: 14 percent of 10000 gives 1400. A
        // zero or negative percentage gives no tax.
        var taxMinor = taxPct > 0 ? (long)decimal.Round(subTotalAfter * (taxPct / 100), 0, MidpointRounding.AwayFromZero) : 0;
        var totalMinor = subTotalAfter + taxMinor;

        // Tax is spread by each line's amount after its cart share, so a fully discounted line
        // gets none. Both pro-rata arrays are indexed by list position, which matches idx below.
        var weights = lineRows.Select((l, idx) => (l.Index, WeightMinor: Math.Max(0, l.AfterLineDiscMinor - proratedCartDiscounts[idx]))).ToArray();
        var proratedTax = DistributeProRata(taxMinor, weights);

        var lineEntries = new List<object>(lineRows.Count);
        var localLines = new List<LocalPosSaleLineInput>(lineRows.Count);
        long overrideShortfall = 0;
        var anyOverride = false;

        for (var idx = 0; idx < lineRows.Count; idx++)
        {
            var l = lineRows[idx];
            var lineCart = proratedCartDiscounts[idx];
            var cartPart = Math.Max(0, l.AfterLineDiscMinor - lineCart);
            var taxPart = proratedTax[idx];
            var goodsMinor = cartPart + taxPart;
            // The suggested unit price is the line amount after cart discount divided by quantity,
            // truncated: 1000 over quantity 3 gives 333. Quantity is above zero here because
            // non-positive quantities were replaced with 1.
            var unitMinor = l.Quantity > 0
                ? (long)decimal.Truncate(cartPart / l.Quantity)
                : l.EffectiveUnitMinor;

            // A positive floor becomes an item-floor policy, and zero means no floor. The second
            // policy passed to Evaluate is always none.
            var floorPolicy = l.FloorMinor > 0
                ? new PriceFloorPolicy(FloorSourceKind.ItemFloor, l.FloorMinor, null)
                : new PriceFloorPolicy(FloorSourceKind.None, null, null);
            var floorEval = SaleFloorRules.Evaluate(
                unitMinor,
                0m,
                scale,
                floorPolicy,
                new PriceFloorPolicy(FloorSourceKind.None, null, null));

            // An override is needed when Evaluate rejects the unit price, or when the line amount
            // after cart discount is below floor times quantity. Example: floor 500, quantity 2
            // and cartPart 900 give required 1000 and a shortfall of 100, which is added to
            // overrideShortfall.
            var requiredForLine = (long)decimal.Round(floorEval.EffectiveFloorMinor * l.Quantity, 0, MidpointRounding.AwayFromZero);
            var requiresOverride = !floorEval.IsCompliant ||
                                   (floorEval.EffectiveFloorMinor > 0 && cartPart < requiredForLine);

            var shortfall = requiresOverride ? Math.Max(0, requiredForLine - cartPart) : 0;
            if (requiresOverride)
            {
                anyOverride = true;
                overrideShortfall += shortfall;
            }

            // Builds the per-line result entry. catalogStatusCode, offerId, requiresMinKeptPlanTag
            // and pricingDecisionCount are fixed values here, and floorSourceKind reflects whether
            // the line has a floor.
            lineEntries.Add(new
            {
                index = l.Index,
                lineKindCode = l.LineKindCode,
                catalogStatusCode = "صنف مخزني",
                partId = l.ResolvedPartId.ToString("D"),
                serviceTypeId = l.ServiceTypeId,
                offerId = (string?)null,
                serialOrImei = l.Serial,
                partCode = l.ResolvedSku,
                partNameAr = l.ResolvedName,
                quantity = l.Quantity,
                unitPriceMinor = l.EffectiveUnitMinor,
                grossLineMinor = l.GrossMinor,
                lineDiscountKindCode = l.DiscountKind,
                lineDiscountInputValue = l.DiscountInput,
                lineDiscountMinor = l.LineDiscMinor,
                proratedCartDiscountMinor = lineCart,
                lineAfterCartDiscountMinor = cartPart,
                proratedTaxMinor = taxPart,
                lineGoodsPayableMinor = goodsMinor,
                unitSellingMinorSuggested = unitMinor,
                unitFloorHintMinor = floorEval.EffectiveFloorMinor,
                lineFloorRequiredMinor = requiredForLine,
                floorSourceKind = l.FloorMinor > 0 ? "ITEM_FLOOR" : "NONE",
                requiresPriceFloorOverride = requiresOverride,
                requiresMinKeptPlanTag = false,
                overrideShortfallMinor = shortfall,
                pricingDecisionCount = 1,
            });

            // The local sale line pairs the truncated unit price with the untruncated line amount.
            // For example 333 times 3 is 999, while the line total is 1000.
            localLines.Add(new LocalPosSaleLineInput(
                l.ResolvedPartId,
                l.ResolvedSku,
                l.ResolvedName,
                l.Quantity,
                unitMinor,
                cartPart,
                SerialNumber: l.Serial,
                UnitListPriceMinor: l.EffectiveUnitMinor,
                LineDiscountMinor: l.LineDiscMinor,
                ProratedCartDiscountMinor: lineCart,
                EffectivePriceFloorMinor: floorEval.EffectiveFloorMinor,
                IsBelowPriceFloor: requiresOverride));
        }

        // Lowercase hex SHA-256 of five aggregates joined with colons, such as
        // "10000:0:500:10830:False". It depends only on these totals, so two carts with the same
        // totals share a fingerprint.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{subLine}:{lineDiscSum}:{cartDiscMinor}:{totalMinor}:{anyOverride}")));

        var tenderMethod = ReadStr(input, "paymentMethod", "method", "paymentMethodCode");
        // A missing or blank tender method defaults to CASH.
        var resolvedTenderMethod = string.IsNullOrWhiteSpace(tenderMethod) ? "CASH" : tenderMethod;

        var customerReceivableMinor = Math.Max(0L, ReadLong(input, "customerReceivableMinor") ?? 0L);
        // The cash tendered starts at the grand total, meaning full cash payment unless the
        // payload says otherwise.
        var tenderMinor = totalMinor;
        // With a non-empty tenders array, the cash tendered is the sum of positive CASH tenders
        // only. Each positive non-cash tender replaces resolvedTenderMethod, so the last one wins.
        // Tenders with zero or negative amounts are ignored.
        if (input.TryGetProperty("tenders", out var tendersEl) && tendersEl.ValueKind == JsonValueKind.Array && tendersEl.GetArrayLength() > 0)
        {
            tenderMinor = 0;
            var sawTender = false;
            foreach (var tender in tendersEl.EnumerateArray())
            {
                var method = ReadStr(tender, "paymentMethodCode", "paymentMethod", "method") ?? "CASH";
                var amount = ReadLong(tender, "amountMinor") ?? 0;
                if (amount > 0)
                {
                    sawTender = true;
                    if (method.Equals("CASH", StringComparison.OrdinalIgnoreCase))
                    {
                        tenderMinor += amount;
                    }
                    else
                    {
                        resolvedTenderMethod = method;
                    }
                }
            }

            // If no tender had a positive amount, a positive receivable leaves the rest of the
            // total as cash; otherwise the cash stays 0. Example: total 1000 and receivable 300
            // give cash 700. A receivable of 1000 or more gives 0, with CUSTOMER_RECEIVABLE as the
            // method when none was supplied.
            if (!sawTender && customerReceivableMinor > 0)
            {
                tenderMinor = Math.Max(0L, totalMinor - customerReceivableMinor);
                if (tenderMinor == 0 && string.IsNullOrWhiteSpace(tenderMethod))
                {
                    resolvedTenderMethod = "CUSTOMER_RECEIVABLE";
                }
            }
        }
        else if (customerReceivableMinor > 0)
        {
            // Without a tenders array, the same receivable rule applies, starting from the grand
            // total.
            tenderMinor = Math.Max(0L, totalMinor - customerReceivableMinor);
            if (tenderMinor == 0 && string.IsNullOrWhiteSpace(tenderMethod))
            {
                resolvedTenderMethod = "CUSTOMER_RECEIVABLE";
            }
        }
        else if (IsNonCashPaymentMethod(resolvedTenderMethod))
        {
            // سداد غير نقدي ⇒ المبلغ النقدي المحلي المقبوض صفر.
            tenderMinor = 0;
        }

        // This is the response payload. requiresSupervisorApproval equals
        // requiresAnyPriceFloorOverride, and hasAnyDiscount is true when line or cart discounts
        // add up to more than zero.
        var evaluated = new
        {
            currencyCode,
            minorUnitScale = scale,
            subLineMinor = subLine,
            lineDiscountsMinor = lineDiscSum,
            cartDiscountKindCode = cartDiscKind,
            cartDiscountInputValue = cartDiscInput,
            cartDiscountMinor = cartDiscMinor,
            subTotalAfterDiscountsMinor = subTotalAfter,
            optionalTaxPercent = taxPct,
            optionalTaxMinor = taxMinor,
            grandTotalMinor = totalMinor,
            hasAnyDiscount = lineDiscSum + cartDiscMinor > 0,
            requiresAnyPriceFloorOverride = anyOverride,
            requiresAnyMinKeptPlanTag = false,
            requiresSupervisorApproval = anyOverride,
            serverEvalHashMatches = true,
            totalOverrideShortfallMinor = overrideShortfall,
            pricingFingerprintSha256Hex = fingerprint,
            lines = lineEntries,
        };

        // Returns the evaluated object together with the raw totals, the cash tendered, the local
        // sale lines and the resolved method. Customer name and phone are taken from input only
        // when they are JSON strings.
        return new PosBridgeEvaluatedResult(
            evaluated,
            subTotalAfter,
            totalMinor,
            tenderMinor,
            anyOverride,
            localLines,
            resolvedTenderMethod,
            ReadStr(input, "customerName"),
            ReadStr(input, "customerPhone"),
            branchId,
            subLine,
            lineDiscSum,
            cartDiscMinor,
            taxMinor);
    }

    /// <summary>
    /// Case-insensitive match against fixed codes. It is consulted only when there is no tenders
    /// array and no receivable, and then it sets the cash tendered to zero.
    /// </summary>
    private static bool IsNonCashPaymentMethod(string paymentMethod)
    {
        return paymentMethod.Equals("CARD", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("EXTERNAL_CARD", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("VISA", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("MASTERCARD", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("EXTERNAL_TRANSFER", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("EXTERNAL_TRANSFER_OR_WALLET", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("BANK_TRANSFER", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("WALLET", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("INSTAPAY", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("CUSTOMER_RECEIVABLE", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("CREDIT", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("RECEIVABLE", StringComparison.OrdinalIgnoreCase)
               || paymentMethod.Equals("DEFERRED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds one line after its line discount and before the cart discount. Index is the position
    /// in the input array and also breaks ties between pro-rata remainders.
    /// </summary>
    private sealed record PreCartLine(
        int Index,
        string LineKindCode,
        Guid ResolvedPartId,
        string? ServiceTypeId,
        string? Serial,
        string ResolvedSku,
        string ResolvedName,
        decimal Quantity,
        long EffectiveUnitMinor,
        long GrossMinor,
        string DiscountKind,
        decimal DiscountInput,
        long LineDiscMinor,
        long AfterLineDiscMinor,
        long FloorMinor);

    /// <summary>
    /// حقول اعتماد تجاوز السعر وبيانات المشرف. تُحذف من حمولة البيع
    /// المدرجة في الطابور، ولا يُعاد إلا الاعتماد الموثّق محلياً.
    /// </summary>
    private static readonly HashSet<string> SensitiveOverrideAndCredentialKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "approvePriceFloorOverride",
        "hasPriceFloorOverride",
        "overrideApproverUserId",
        "priceOverrideApproverUserId",
        "supervisorUsername",
        "supervisorPin",
        "overrideApprovalTicket",
    };

    /// <summary>
    /// يُستبعد أثر الاعتماد السابق من المستوى الأعلى للحمولة ثم يضاف
    /// الاعتماد الموثّق فقط عند وجوده.
    /// </summary>
    public static string BuildQueuedPosSalePayloadJson(
        JsonElement inputEl,
        bool overrideAuthorized,
        Guid? approverUserId)
    {
        // Reparses the raw text, so edits never touch the caller's element. A root that is not a
        // JSON object is replaced with an empty object.
        var rootNode = JsonNode.Parse(inputEl.GetRawText()) as JsonObject ?? new JsonObject();

        // Keys are copied into a list first so the object is not changed while it is being
        // enumerated. Matching is case-insensitive, so "SupervisorPin" is removed as well.
        foreach (var key in rootNode.Select(kv => kv.Key).Where(k => SensitiveOverrideAndCredentialKeys.Contains(k)).ToList())
        {
            rootNode.Remove(key);
        }

        // Approval fields are written back only for an authorized override with a non-empty
        // approver id; otherwise the output carries no approval at all.
        if (overrideAuthorized && approverUserId is { } verifiedApprover && verifiedApprover != Guid.Empty)
        {
            rootNode["approvePriceFloorOverride"] = true;
            rootNode["overrideApproverUserId"] = verifiedApprover.ToString("D");
        }

        return rootNode.ToJsonString();
    }

    /// <summary>
    /// Returns a discount in minor units that never exceeds baseMinor. Percent kinds cap the input
    /// at 100: 12.5 percent of 999 is 124.875, which rounds to 125. Fixed kinds round the input to
    /// whole units: 250.5 becomes 251, and 5000 on a base of 3000 becomes 3000. A non-positive
    /// input or base, or any other kind including NONE, gives 0.
    /// </summary>
    private static long ComputeDiscountMinor(long baseMinor, string kind, decimal input)
    {
        if (input <= 0 || baseMinor <= 0) return 0;

        if (kind.Equals("PERCENT", StringComparison.OrdinalIgnoreCase) ||
            kind.Equals("PERCENTAGE", StringComparison.OrdinalIgnoreCase))
        {
            var pct = Math.Min(100m, input);
            return Math.Min(baseMinor, (long)decimal.Round(baseMinor * (pct / 100m), 0, MidpointRounding.AwayFromZero));
        }

        if (kind.Equals("AMOUNT_MINOR", StringComparison.OrdinalIgnoreCase) ||
            kind.Equals("FIXED_MINOR", StringComparison.OrdinalIgnoreCase) ||
            kind.Equals("FIXED", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Min(baseMinor, (long)decimal.Round(input, 0, MidpointRounding.AwayFromZero));
        }

        return 0;
    }

    /// <summary>
    /// Largest-remainder split. Each weight first gets total times weight over sumW, truncated, and
    /// the leftover units go one each to the largest remainders, with ties going to the lower
    /// caller Index. Example: 10 over weights 1, 1, 1 gives 3, 3, 3 with 1 left over, so the result
    /// is 4, 3, 3. Negative weights count as zero. If no weight is positive, or the total is not
    /// positive, every entry is 0.
    /// </summary>
    private static long[] DistributeProRata(long totalToDistribute, (int Index, long WeightMinor)[] weights)
    {
        var alloc = new long[weights.Length];
        if (totalToDistribute <= 0 || weights.Length == 0)
        {
            return alloc;
        }

        decimal sumW = 0m;
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i].WeightMinor > 0) sumW += weights[i].WeightMinor;
        }

        if (sumW <= 0) return alloc;

        // Each entry keeps the array position, which is used to index alloc, and the caller's
        // Index, which is used only for tie-breaks.
        var remainders = new (int Index, decimal Remainder, int StableTieBreak)[weights.Length];
        long distributed = 0;

        for (var i = 0; i < weights.Length; i++)
        {
            var w = Math.Max(0L, weights[i].WeightMinor);
            // Computed in decimal so that raw minus truncated times sumW is the exact numerator of
            // the fractional part.
            var raw = totalToDistribute * (decimal)w;
            var truncated = (long)decimal.Truncate(raw / sumW);
            var remainder = raw - truncated * sumW;
            alloc[i] = truncated;
            distributed = checked(distributed + truncated);
            remainders[i] = (i, remainder, weights[i].Index);
        }

        // Each remainder is below sumW, and together they sum to toDistribute times sumW. So more
        // entries have a positive remainder than there are leftover units, and zero-weight
        // entries, which sort last, never get one.
        var toDistribute = checked(totalToDistribute - distributed);
        if (toDistribute > 0)
        {
            foreach (var rem in remainders.OrderByDescending(r => r.Remainder).ThenBy(r => r.StableTieBreak))
            {
                if (toDistribute <= 0) break;
                alloc[rem.Index] = checked(alloc[rem.Index] + 1);
                toDistribute--;
            }
        }

        return alloc;
    }

    /// <summary>
    /// Checks run in this order: trusted clock, a PIN plus a username or approver id, the store,
    /// the worker lookup, not the active worker, role or permission, lockout, and finally the PIN
    /// hash. Only the PIN step writes to the store, and the approver id is returned only on
    /// success.
    /// </summary>
    public static async Task<(bool Ok, string? Error, Guid? ApproverUserId)> VerifySupervisorOverrideWithApproverAsync(
        EncryptedLocalStationStore stationStore,
        TrustedTimeTracker timeTracker,
        JsonElement payload,
        DesktopWorkerSessionContract? activeWorker,
        CancellationToken ct)
    {
        // A null tracker skips this check, and the system UTC clock is used later instead.
        if (timeTracker is not null && !timeTracker.IsTimeTrusted)
        {
            return (false, "تم رصد عدم موثوقية ساعة النظام؛ يتعذر التحقق من اعتماد المشرف محلياً.", null);
        }

        // The PIN comes from the top-level supervisorPin, else input.supervisorPin, else
        // input.overrideApprovalTicket. The username and approver id are likewise read from the
        // top level first, then from input.
        var supervisorPin = ReadStr(payload, "supervisorPin") ??
                            (payload.TryGetProperty("input", out var pinInput)
                                ? ReadStr(pinInput, "supervisorPin", "overrideApprovalTicket")
                                : null);
        var supervisorUsernameInput = ReadStr(payload, "supervisorUsername") ??
                                       (payload.TryGetProperty("input", out var usernameInput)
                                           ? ReadStr(usernameInput, "supervisorUsername")
                                           : null);

        Guid? requestedApproverUserId = null;
        var requestedApproverRaw = ReadStr(payload, "overrideApproverUserId") ??
                                   (payload.TryGetProperty("input", out var approverInput)
                                       ? ReadStr(approverInput, "overrideApproverUserId")
                                       : null);
        if (Guid.TryParse(requestedApproverRaw, out var parsedApproverUserId))
        {
            requestedApproverUserId = parsedApproverUserId;
        }

        if (string.IsNullOrWhiteSpace(supervisorPin) || (string.IsNullOrWhiteSpace(supervisorUsernameInput) && !requestedApproverUserId.HasValue))
        {
            return (false, "سعر البيع يقل عن الحد الأدنى المسموح به للصنف. يتطلب موافقة مشرف الفرع بإدخال رمز PIN الخاص به.", null);
        }

        if (stationStore is null)
        {
            return (false, "مخزن المشرفين المحلي غير متوفر.", null);
        }

        // A username takes precedence, and the requested approver id is then ignored. Without a
        // username, the id is matched against the station's authorized workers.
        var worker = !string.IsNullOrWhiteSpace(supervisorUsernameInput)
            ? await stationStore.FindWorkerByUsernameAsync(supervisorUsernameInput, ct).ConfigureAwait(false)
            : (await stationStore.ListAuthorizedWorkersAsync(ct).ConfigureAwait(false))
                .FirstOrDefault(w => requestedApproverUserId.HasValue && w.UserId == requestedApproverUserId.Value);
        if (worker is null)
        {
            return (false, "المشرف المحدد غير مصرح له في هذه المحطة.", null);
        }

        // Self-approval is rejected by comparing UserId with the session's worker. With no active
        // worker, this check is skipped.
        if (activeWorker != null && worker.UserId == activeWorker.UserId)
        {
            return (false, "لا يمكن للبائع اعتماد تجاوز السعر لنفسه؛ يلزم اعتماد مشرف مختلف.", null);
        }

        // Allowed when the role is OWNER or SUPERVISOR, or when a permission is POS.OVERRIDE or
        // OWNER, compared case-insensitively.
        var roleAllowed = string.Equals(worker.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(worker.RoleCode, "SUPERVISOR", StringComparison.OrdinalIgnoreCase) ||
                          worker.Permissions.Any(p => string.Equals(p, "POS.OVERRIDE", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "OWNER", StringComparison.OrdinalIgnoreCase));
        if (!roleAllowed)
        {
            return (false, "المستخدم المحدد لا يملك صلاحية تجاوز الحد الأدنى للسعر.", null);
        }

        // Lockout is checked before the PIN, so attempts made during a lockout are neither counted
        // nor reset. The wait is shown in whole seconds, at least 1.
        var now = timeTracker?.GetTrustedUtcNow() ?? DateTimeOffset.UtcNow;
        if (worker.LockoutUntilUtc.HasValue && worker.LockoutUntilUtc.Value > now)
        {
            var wait = worker.LockoutUntilUtc.Value - now;
            return (false, $"حساب المشرف مقفل مؤقتاً بعد محاولات خاطئة. يرجى الانتظار {Math.Max(1, (int)wait.TotalSeconds)} ثانية.", null);
        }

        // A worker with no stored PIN hash always fails and gets a counted failure.
        var valid = !string.IsNullOrWhiteSpace(worker.StationPinHash) &&
                   Argon2idCryptoEngine.TryVerifyFormattedHash(supervisorPin!, worker.StationPinHash, out _);
        if (!valid)
        {
            // Example: 4 stored failures plus this one makes 5, which reaches
            // MaxSupervisorAttempts and sets a lockout 5 minutes from the trusted time. Below 5,
            // no lockout time is passed.
            var newFailCount = worker.FailedAttempts + 1;
            DateTimeOffset? newLockoutUntil = newFailCount >= MaxSupervisorAttempts
                ? now.AddMinutes(5)
                : null;
            await stationStore.UpdateWorkerFailedAttemptsAsync(worker.UserId, newFailCount, newLockoutUntil, ct).ConfigureAwait(false);
            return (false, "رمز PIN للمشرف غير صحيح أو المشرف غير مصرح له في هذه المحطة.", null);
        }

        // On success the failure count goes back to 0 and no lockout time is passed.
        await stationStore.UpdateWorkerFailedAttemptsAsync(worker.UserId, 0, null, ct).ConfigureAwait(false);
        return (true, null, worker.UserId);
    }

    /// <summary>
    /// Runs the same checks but drops the approver id from the result.
    /// </summary>
    public static async Task<(bool Ok, string? Error)> VerifySupervisorOverrideAsync(
        EncryptedLocalStationStore stationStore,
        TrustedTimeTracker timeTracker,
        JsonElement payload,
        DesktopWorkerSessionContract? activeWorker,
        CancellationToken ct)
    {
        var r = await VerifySupervisorOverrideWithApproverAsync(stationStore, timeTracker, payload, activeWorker, ct).ConfigureAwait(false);
        return (r.Ok, r.Error);
    }

    private static JsonElement? GetArrayProperty(JsonElement obj, string name)
    {
        // Returns the named property only when the element is an object and the property is a JSON
        // array; otherwise null.
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        return el.ValueKind == JsonValueKind.Array ? el : null;
    }

    /// <summary>
    /// The first listed name that is present as a JSON string wins. Values of other kinds are
    /// skipped in favour of the next name, and a non-object gives null.
    /// </summary>
    private static string? ReadStr(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var n in names)
        {
            if (obj.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String)
            {
                return e.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Only numbers that fit in Int64 as integers count. 12.5 or a numeric string is skipped, and
    /// the next name is tried.
    /// </summary>
    private static long? ReadLong(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var n in names)
        {
            if (obj.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number)
            {
                if (e.TryGetInt64(out var v)) return v;
            }
        }

        return null;
    }

    /// <summary>
    /// Numbers outside decimal range are skipped in favour of the next name, and a non-object gives
    /// null.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var n in names)
        {
            if (obj.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number)
            {
                if (e.TryGetDecimal(out var v)) return v;
            }
        }

        return null;
    }
}
