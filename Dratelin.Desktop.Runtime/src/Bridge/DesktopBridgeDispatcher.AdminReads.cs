/*
 * Answers the admin and back-office read messages from the station's local stores. A first switch
 * sorts each message name into a cloud-only placeholder, a local read, or null for names handled
 * elsewhere; a second switch builds the reply for the local reads. Before any local read, the
 * branch profile is loaded once and supplies the tenant, branch, currency code and minor-unit
 * scale the handlers share. Customers, devices, categories and brands get stable ids and codes
 * hashed from their names. Local cash receipts become vouchers and movements marked as pending
 * local, feeding the receipts list, the daily journal and the ledger view.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dratelin.Contracts.CustomersAndDevices;
using Dratelin.Contracts.Finance;
using Dratelin.Contracts.Organization;
using Dratelin.Contracts.Pos;
using Dratelin.Contracts.Stations;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// The admin and back-office reads, answered from what the station itself holds. Records the
/// station never keeps (cash boxes, shifts, transfers, receivables, purchasing) come back as an
/// empty list marked as held only in the cloud, so the page can say so instead of showing nothing.
/// </summary>
public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// Status code stamped on device summaries, vouchers and movements built from local rows.
    /// </summary>
    private const string PendingLocalStatusCode = "PENDING_LOCAL";
    /// <summary>
    /// Arabic label shown beside the pending status, on device summaries and vouchers and on the
    /// daily journal's pending items.
    /// </summary>
    private const string PendingLocalLabelAr = "محفوظ محلياً بانتظار المزامنة";

    /// <summary>
    /// Returns null for every name it does not answer, so the caller passes those on.
    /// </summary>
    private async Task<object?> DispatchAdminReadOperationsAsync(string messageName, JsonElement payload, CancellationToken ct)
    {
        // This switch only classifies the name, so names answered elsewhere return null before any
        // store is touched.
        switch (messageName)
        {
            case "cash.boxes.list":
            case "cash.shifts.list":
            case "cash.transfers.list":
            case "cash.receivables.list":
            case "purchasing.overview":
            case "purchasing.suppliers.list":
            case "purchasing.purchases.list":
                // The reply keeps the usual list shape with a zero count, and the heldOnlyInCloud
                // flag and Arabic message let the page explain the empty list.
                return new
                {
                    items = Array.Empty<object>(),
                    totalCount = 0,
                    heldOnlyInCloud = true,
                    messageAr = "هذه السجلات محفوظة في السحابة فقط ولا تحتفظ بها المحطة المحلية؛ يرجى الاتصال بالإنترنت لعرضها."
                };

            // These names fall through to the second switch, which has a case for each of them
            // except search.global, which lands in its default.
            case "crm.customers.list":
            case "crm.customers.paged":
            case "crm.customers.duplicates":
            case "crm.devices.list":
            case "crm.catalog.snapshot":
            case "org.branches.list":
            case "approvals.supervisors.list":
            case "repairs.receipts.list":
            case "repairs.quotes.list":
            case "repairs.parts.list":
            case "cash.journal.dashboard":
            case "cash.ledger.view":
            case "search.global":
                break;

            // A null result tells the caller this method does not answer the name.
            default:
                return null;
        }

        // "query" wins over "search"; an empty-string query is not null, so it still hides any
        // "search" value.
        var query = GetOptionalString(payload, "query") ?? GetOptionalString(payload, "search");
        // Loaded once for every local read, even those that do not use it; with no station store
        // the profile is null and the fallbacks below apply.
        var branchProfile = _stationStore is null ? null : await _stationStore.LoadBranchProfileAsync(ct).ConfigureAwait(false);
        // A missing profile or a blank currency code falls back to EGP.
        var currencyCode = !string.IsNullOrWhiteSpace(branchProfile?.CurrencyCode) ? branchProfile.CurrencyCode : "EGP";
        // A null or non-positive scale falls back to 2; a null scale makes the comparison false,
        // so it takes the fallback too.
        var minorUnitScale = branchProfile?.MinorUnitScale > 0 ? branchProfile.MinorUnitScale : 2;

        switch (messageName)
        {
            case "crm.customers.list":
            {
                // At most 200 local rows are read, and totalCount is the number actually returned.
                var customers = await ListLocalCustomersAsync(query, 200, ct).ConfigureAwait(false);
                return new { items = customers.Select(ToCustomerSummary).ToArray(), totalCount = customers.Count };
            }

            case "crm.customers.paged":
            {
                // The station holds few customers, so the page is cut from the whole local list and
                // the total stays exact.
                var page = Math.Max(1, GetOptionalInt(payload, "page") ?? 1);
                // A missing or non-integer pageSize becomes 25; 0 is raised to 1 and 500 is cut to
                // 100.
                var pageSize = Math.Clamp(GetOptionalInt(payload, "pageSize") ?? 25, 1, 100);
                // With page 3 and pageSize 25, rows 51 to 75 of at most 500 fetched rows are
                // returned; a page past the fetched rows comes back empty with the same total.
                var customers = await ListLocalCustomersAsync(query, 500, ct).ConfigureAwait(false);
                return new PagedCustomersResponseContract(
                    customers.Count,
                    page,
                    pageSize,
                    customers.Skip((page - 1) * pageSize).Take(pageSize).Select(ToCustomerSummary).ToArray());
            }

            case "crm.customers.duplicates":
            {
                // Customers are duplicates when their phones match in national form (the default
                // phone profile, so "+20 10…" and "010…" match). With a phone in the payload, every
                // customer sharing it is a candidate.
                var phoneProfile = CustomerAndDeviceNormalizationRules.ResolvePhoneProfile(null);
                // Every phone, from the payload or from a customer, goes through the same
                // normalization, so the keys compare as equals.
                string PhoneKey(string? phone) => CustomerAndDeviceNormalizationRules.NormalizeAndValidatePhone(phone, phoneProfile).NormalizedValue;
                // A missing or non-string phone is normalized from null; if that key is empty, the
                // filter below reports groups with more than one member instead.
                var phoneKey = PhoneKey(GetOptionalString(payload, "phone"));
                // The search query is ignored here; duplicates are sought across up to 500 local
                // customers.
                var customers = await ListLocalCustomersAsync(null, 500, ct).ConfigureAwait(false);
                // Example: customers A and B share a phone key and C has its own. With no phone, A
                // and B come back, each with a shared count of 2 and the Arabic warning. With C's
                // phone, only C comes back, with count 1 and a null warning. Empty keys are never
                // grouped.
                var candidates = customers
                    .GroupBy(c => PhoneKey(c.Phone))
                    .Where(g => g.Key.Length > 0 && (phoneKey.Length > 0 ? g.Key == phoneKey : g.Count() > 1))
                    .SelectMany(g => g.Select(c => (Customer: ToCustomerSummary(c), SharedCount: g.Count())))
                    .Select(x => new DuplicateCustomerCandidateContract(
                        x.Customer.CustomerId,
                        x.Customer.HomeBranchId,
                        x.Customer.CustomerCode,
                        x.Customer.DisplayName,
                        x.Customer.DisplayPhone,
                        "رقم الهاتف نفسه بعد توحيد صيغته.",
                        x.SharedCount > 1 ? $"يشترك {x.SharedCount} عملاء في رقم الهاتف نفسه؛ تحقق من هوية العميل قبل الدمج." : null,
                        x.Customer.Version))
                    .ToArray();
                // totalCount counts candidate customers, not groups.
                return new { items = candidates, totalCount = candidates.Length };
            }

            case "crm.devices.list":
            {
                // Without a station store the list is empty rather than an error.
                var devices = _stationStore is null
                    ? Array.Empty<LocalDeviceRow>()
                    : await _stationStore.ListLocalDevicesAsync(query, 200, ct).ConfigureAwait(false);
                // Each row is mapped by ToDeviceSummary, which derives the device and customer ids
                // from names, serial and phone.
                var items = devices.Select(ToDeviceSummary).ToArray();
                return new { items, totalCount = items.Length };
            }

            case "crm.catalog.snapshot":
            {
                // The device catalog comes from the applied snapshot, which carries names only, so
                // categories and brands get ids derived from their names.
                var devices = _snapshotStore is null
                    ? Array.Empty<SnapshotDeviceModelDto>()
                    : await _snapshotStore.ListCatalogDevicesAsync(ct).ConfigureAwait(false);
                // Without metadata, the version reads as 0 and the applied time as the Unix epoch.
                var meta = _snapshotStore is null ? null : await _snapshotStore.GetSnapshotMetadataAsync(ct).ConfigureAwait(false);
                // Distinct is ordinal, so names differing only in case become separate categories;
                // sort order follows first appearance: 10, 20, 30.
                var categories = devices.Select(d => d.CategoryName).Distinct(StringComparer.Ordinal)
                    .Select((name, index) => new DeviceCategoryContract(DeriveLocalId("category", name), name, name, "device", true, true, (index + 1) * 10, 1, false, false, 1L))
                    .ToArray();
                // Brands carry no sort order of their own, only the fixed value 1.
                var brands = devices.Select(d => d.BrandName).Distinct(StringComparer.Ordinal)
                    .Select(name => new DeviceBrandContract(DeriveLocalId("brand", name), name, name, 1, false, 1L))
                    .ToArray();
                // Each model reuses the category and brand ids derived from the same names, which
                // is what ties models to the lists above.
                var models = devices
                    .Select(d => new DeviceModelContract(d.ModelId, DeriveLocalId("category", d.CategoryName), d.CategoryName, DeriveLocalId("brand", d.BrandName), d.BrandName, d.ModelName, d.ModelName, 1, false, 1L))
                    .ToArray();
                // The snapshot version fills both the integer and the long version slots; service
                // types and custom attributes are always empty locally.
                return new CatalogSnapshotContract(
                    new CatalogPolicyContract(false, (int)(meta?.SnapshotVersion ?? 0L), meta?.SnapshotVersion ?? 0L, meta?.AppliedAtUtc ?? DateTimeOffset.UnixEpoch),
                    categories,
                    brands,
                    models,
                    Array.Empty<ServiceTypeContract>(),
                    Array.Empty<CustomAttributeDefinitionContract>());
            }

            // Parts are searched with the query, capped at 200, and returned as the stored
            // snapshot rows without mapping.
            case "repairs.parts.list":
            {
                var parts = _stationStore is null
                    ? Array.Empty<SnapshotPartDto>()
                    : await _stationStore.ListCatalogPartsAsync(query, 200, ct).ConfigureAwait(false);
                return new { items = parts, totalCount = parts.Count };
            }

            // The station knows only its own branch, so the list holds that one branch or nothing
            // when no profile is loaded.
            case "org.branches.list":
            {
                // Branch type, feature flags and version are fixed values, not read from the
                // profile.
                var items = branchProfile is null
                    ? Array.Empty<BranchSummaryResponse>()
                    : new[]
                    {
                        new BranchSummaryResponse(
                            branchProfile.BranchId,
                            branchProfile.BranchCode,
                            branchProfile.DisplayName,
                            true,
                            branchProfile.RawPhone,
                            branchProfile.AddressLine,
                            "REPAIRS_AND_SALES",
                            true, true, true, false, true, false,
                            null,
                            1L,
                            null,
                            null)
                    };
                return new { items, totalCount = items.Length };
            }

            case "approvals.supervisors.list":
            {
                // The same rule the POS uses to accept a supervisor's price-floor approval.
                var workers = _stationStore is null
                    ? Array.Empty<LocalWorkerInfo>()
                    : await _stationStore.ListActiveWorkersAsync(ct).ConfigureAwait(false);
                // Roles and permissions compare case-insensitively, so a worker with role
                // "CASHIER" and permission "pos.override" still counts.
                var items = workers
                    .Where(w => string.Equals(w.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(w.RoleCode, "SUPERVISOR", StringComparison.OrdinalIgnoreCase)
                        || w.Permissions.Any(p => string.Equals(p, "POS.OVERRIDE", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "OWNER", StringComparison.OrdinalIgnoreCase)))
                    .Select(w => new PosEligibleOverrideApproverContract(w.UserId, w.DisplayName, w.RoleCode))
                    .ToArray();
                return new { items, totalCount = items.Length };
            }

            // The order id doubles as the quote id and as the order reference, and the quote
            // number is always 1.
            case "repairs.quotes.list":
            {
                // A local repair order carries one estimate; it is shown as the order's current
                // quote, awaiting the customer's decision.
                var orderId = TryParseGuidProperty(payload, "orderId");
                var orders = _stationStore is null
                    ? Array.Empty<WorkspaceOrderRowContract>()
                    : await _stationStore.ListLocalRepairOrdersAsync(query, 200, ct).ConfigureAwait(false);
                // Orders with no positive quoted price are left out; at most 200 orders matching
                // the query are read first.
                var items = orders
                    .Where(o => o.QuotedPriceMinor > 0 && (orderId is null || o.OrderId == orderId.Value))
                    .Select(o => new RepairQuoteContract(
                        o.OrderId, branchProfile?.TenantId ?? Guid.Empty, o.BranchId, o.OrderId, 1, null, true,
                        "LOCAL_ESTIMATE", "تقدير محلي", currencyCode, minorUnitScale,
                        o.QuotedPriceMinor, 0L, null, 0L, "NONE", 0m, 0L, null, null, string.Empty, 0m, 0L,
                        o.QuotedPriceMinor, o.QuotedPriceMinor,
                        "PENDING", "بانتظار قرار العميل", string.Empty, null, string.Empty, string.Empty,
                        Guid.Empty, o.CreatedAtUtc, null, o.Version))
                    .ToArray();
                return new { items, totalCount = items.Length };
            }

            case "repairs.receipts.list":
            {
                // With an orderId, only receipts whose SourceId equals it are kept; otherwise all
                // listed receipts are returned.
                var orderId = TryParseGuidProperty(payload, "orderId");
                // At most 200 local receipts are read, as in every receipt-based view here.
                var receipts = await ListLocalCashReceiptsAsync(ct).ConfigureAwait(false);
                var items = receipts
                    .Where(r => orderId is null || r.SourceId == orderId.Value)
                    .Select(r => ToVoucher(r, currencyCode, minorUnitScale))
                    .ToArray();
                return new { items, totalCount = items.Length };
            }

            // Falls back from trusted time to the last recorded time and then to the system clock,
            // in that order.
            case "cash.journal.dashboard":
            {
                // The day is the trusted UTC day; every local receipt is still pending until the
                // cloud confirms it.
                var now = _timeTracker?.GetTrustedUtcNow() ?? _timeTracker?.LatestRecord?.RecordedAtUtc ?? DateTimeOffset.UtcNow;
                // The day starts at midnight UTC of "now"; a time of 21:30 UTC gives 00:00 UTC the
                // same day.
                var dayStart = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
                // The day filter applies to the at most 200 receipts the store returns.
                var receipts = (await ListLocalCashReceiptsAsync(ct).ConfigureAwait(false))
                    .Where(r => r.CreatedAtUtc >= dayStart)
                    .ToArray();
                // Example: a CASH receipt of 5000 and a CARD receipt of 3000 give a cash total of
                // 5000, a grand total of 8000 and a count of 2; every other metric stays zero.
                var totalMinor = receipts.Sum(r => r.AmountMinor);
                var metrics = new DailyFinancialMetricsContract(
                    0L, 0L, 0L,
                    receipts.Where(r => IsCashPaymentMethod(r.PaymentMethod)).Sum(r => r.AmountMinor),
                    0L, 0L, 0L, 0L, 0L, 0L, 0L,
                    totalMinor,
                    0,
                    receipts.Length,
                    null);
                // No shifts are kept locally; each receipt appears both as a pending item and as a
                // movement.
                return new DailyJournalDashboardContract(
                    branchProfile?.TenantId ?? Guid.Empty,
                    branchProfile?.BranchId ?? Guid.Empty,
                    branchProfile?.DisplayName ?? string.Empty,
                    dayStart,
                    now,
                    metrics,
                    Array.Empty<CashShiftSummaryContract>(),
                    receipts.Select(r => new DailyOfflinePendingItemContract(r.ReceiptId, r.ReceiptNumber, r.SourceType, r.SourceId, r.PaymentMethod, r.AmountMinor, r.CreatedAtUtc, PendingLocalLabelAr)).ToArray(),
                    receipts.Select(r => ToMovement(r, currencyCode, minorUnitScale)).ToArray(),
                    CurrencyCode: currencyCode,
                    MinorUnitScale: minorUnitScale);
            }

            case "cash.ledger.view":
            {
                // Unlike the journal, the ledger is not limited to today: it sums every listed
                // receipt.
                var receipts = await ListLocalCashReceiptsAsync(ct).ConfigureAwait(false);
                // Only the receipts' total is filled in; the other balance slots are zero, and
                // journal entries and expenses are empty.
                return new BranchFinancialLedgerViewContract(
                    branchProfile?.TenantId ?? Guid.Empty,
                    branchProfile?.BranchId ?? Guid.Empty,
                    currencyCode,
                    minorUnitScale,
                    0L, 0L, 0L, 0L,
                    receipts.Sum(r => r.AmountMinor),
                    0L,
                    receipts.Select(r => ToMovement(r, currencyCode, minorUnitScale)).ToArray(),
                    receipts.Select(r => ToVoucher(r, currencyCode, minorUnitScale)).ToArray(),
                    Array.Empty<JournalEntrySummaryContract>(),
                    Array.Empty<StandaloneExpenseContract>());
            }

            // Only search.global reaches this default, because the first switch lets through just
            // the names handled above.
            default:
            {
                // search.global: a blank query finds nothing rather than listing everything.
                if (string.IsNullOrWhiteSpace(query) || _stationStore is null)
                {
                    // The query is echoed back so the page can match the result to what it typed.
                    return new { query, orders = Array.Empty<object>(), sales = Array.Empty<object>(), customers = Array.Empty<object>(), totalCount = 0 };
                }

                // Each kind is capped at 20, so totalCount is at most 60.
                var orders = await _stationStore.ListLocalRepairOrdersAsync(query, 20, ct).ConfigureAwait(false);
                // The first argument is passed as null, so sales are searched by the query alone.
                var sales = await _stationStore.ListLocalPosSalesAsync(null, query, 20, ct).ConfigureAwait(false);
                var customers = await _stationStore.ListLocalCustomersAsync(query, 20, ct).ConfigureAwait(false);
                return new
                {
                    query,
                    orders,
                    sales,
                    customers = customers.Select(ToCustomerSummary).ToArray(),
                    totalCount = orders.Count + sales.Count + customers.Count
                };
            }
        }
    }

    /// <summary>
    /// A missing station store yields an empty list, so callers need no null checks.
    /// </summary>
    private async Task<IReadOnlyList<LocalCustomerRow>> ListLocalCustomersAsync(string? query, int limit, CancellationToken ct)
    {
        return _stationStore is null
            ? Array.Empty<LocalCustomerRow>()
            : await _stationStore.ListLocalCustomersAsync(query, limit, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every receipt view reads through here, so all of them see the same first 200 receipts.
    /// </summary>
    private async Task<IReadOnlyList<LocalCashReceiptRow>> ListLocalCashReceiptsAsync(CancellationToken ct)
    {
        return _stationStore is null
            ? Array.Empty<LocalCashReceiptRow>()
            : await _stationStore.ListLocalCashReceiptsAsync(200, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing property, a non-number, a fraction such as 3.5 or a value outside the Int32 range
    /// all read as null.
    /// </summary>
    private static int? GetOptionalInt(JsonElement payload, string propertyName)
    {
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The station keeps no ids for customers, devices, categories or brands, so one is derived
    /// from the names that identify them; the same names always give the same id.
    /// </summary>
    private static Guid DeriveLocalId(string kind, params string[] parts)
    {
        // The kind goes first and the unit separator sits between parts, so a category and a brand
        // with the same name, or ("ab", "c") and ("a", "bc"), hash differently.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(kind + "\u001f" + string.Join("\u001f", parts)));
        // The first 16 of the 32 SHA-256 bytes make the Guid.
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// Takes the first 8 hex digits of the id; an id whose "N" form starts with 3f9a0c12 gives
    /// "CUS-3F9A0C12".
    /// </summary>
    private static string DeriveLocalCode(string prefix, Guid id) =>
        prefix + "-" + id.ToString("N")[..8].ToUpperInvariant();

    private static CustomerSummaryContract ToCustomerSummary(LocalCustomerRow customer)
    {
        // The id depends on name and phone, so changing either yields a different customer id and
        // code.
        var customerId = DeriveLocalId("customer", customer.DisplayName, customer.Phone);
        // A blank phone is sent as null; the customer's order count comes from the local row.
        return new CustomerSummaryContract(
            customerId,
            customer.BranchId,
            DeriveLocalCode("CUS", customerId),
            customer.DisplayName,
            string.IsNullOrWhiteSpace(customer.Phone) ? null : customer.Phone,
            null,
            false,
            null,
            "Active",
            null,
            customer.RepairOrderCount,
            1L,
            customer.FirstSeenAtUtc,
            customer.LastSeenAtUtc);
    }

    private static DeviceSummaryContract ToDeviceSummary(LocalDeviceRow device)
    {
        // A missing serial hashes as an empty string, so devices without one are told apart only
        // by brand, model and owner.
        var deviceId = DeriveLocalId("device", device.DeviceBrand, device.DeviceModel, device.SerialOrImei ?? string.Empty, device.CustomerName, device.CustomerPhone);
        // The customer id is derived exactly as in ToCustomerSummary, so a device and a customer
        // row with the same name and phone share it.
        return new DeviceSummaryContract(
            deviceId,
            device.BranchId,
            DeriveLocalId("customer", device.CustomerName, device.CustomerPhone),
            device.CustomerName,
            DeriveLocalCode("DEV", deviceId),
            Guid.Empty, string.Empty, 0, false,
            null, device.DeviceBrand, false,
            null, device.DeviceModel, false,
            null, null,
            device.SerialOrImei, null, null,
            Array.Empty<ResolvedDeviceAttributeValueContract>(),
            null, null,
            "InspectWithCustomerNoPasscode", false, false,
            PendingLocalStatusCode, PendingLocalLabelAr,
            "Active", 1L, device.FirstSeenAtUtc, device.LastSeenAtUtc);
    }

    /// <summary>
    /// Only CASH, in any letter case, counts as cash; every other method counts as non-cash.
    /// </summary>
    private static bool IsCashPaymentMethod(string paymentMethod) =>
        string.Equals(paymentMethod, "CASH", StringComparison.OrdinalIgnoreCase);

    private static FinancialVoucherContract ToVoucher(LocalCashReceiptRow receipt, string currencyCode, int minorUnitScale)
    {
        var isCash = IsCashPaymentMethod(receipt.PaymentMethod);
        // The receipt id also fills the voucher's receipt and document reference slots, and the
        // amount fills both amount slots around a zero.
        return new FinancialVoucherContract(
            receipt.ReceiptId, receipt.TenantId, receipt.BranchId,
            "RECEIPT", "سند قبض", receipt.ReceiptNumber,
            receipt.SourceType, receipt.SourceId, null,
            receipt.ReceiptId, null, Guid.Empty, null,
            receipt.PaymentMethod, isCash ? "نقدي" : receipt.PaymentMethod, isCash,
            string.Empty, currencyCode, minorUnitScale,
            receipt.AmountMinor, 0L, receipt.AmountMinor,
            PendingLocalStatusCode, PendingLocalLabelAr,
            Guid.Empty, "سند قبض محلي رقم " + receipt.ReceiptNumber, string.Empty,
            receipt.WorkerId, null, receipt.ReceiptId,
            receipt.CreatedAtUtc, receipt.CreatedAtUtc, 1L);
    }

    private static FinancialMovementItemContract ToMovement(LocalCashReceiptRow receipt, string currencyCode, int minorUnitScale)
    {
        var isCash = IsCashPaymentMethod(receipt.PaymentMethod);
        // Every movement built here is inbound and of receipt type; cash gets the Arabic cash
        // label, other methods show their raw code.
        return new FinancialMovementItemContract(
            receipt.ReceiptId, receipt.ReceiptNumber,
            receipt.SourceType, receipt.SourceId,
            "INBOUND", "RECEIPT",
            receipt.PaymentMethod, isCash ? "نقدي" : receipt.PaymentMethod, isCash,
            currencyCode, minorUnitScale, receipt.AmountMinor,
            Guid.Empty, null, null, null,
            PendingLocalStatusCode, null,
            receipt.WorkerId, receipt.CreatedAtUtc, receipt.CreatedAtUtc);
    }
}
