/*
 * Offline checks for a station acting without the server, each returning a bool plus an Arabic
 * reason through an out parameter. IsActionAllowedOffline blocks a fixed set of action names and
 * lets all others through. ValidateRepairPayment, ValidateLocalSale and ValidateDelivery each
 * apply their checks in a set order and report only the first one that fails. ComputePayloadHash
 * hashes a payload string. No method keeps state between calls; the caller supplies running totals
 * such as the consumed cash window.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules;

/// <summary>
/// Offline-safe deterministic rules for local station operations, enforcing cash limits and stock allocations
/// and rejecting actions that require server connectivity.
/// These rules are pure functions executing entirely locally without SQL or MVC dependencies.
/// </summary>
public static class LocalOperationRules
{
    /// <summary>
    /// Determines whether a specific action is allowed in offline (best-effort) station mode.
    /// Restricts returns, credit sales, mixed payments, price overrides, exceptional deliveries and shift closing,
    /// which require an active server connection.
    /// </summary>
    public static bool IsActionAllowedOffline(string actionName, out string? disallowReasonAr)
    {
        // Null, empty or whitespace names throw instead of returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(actionName);

        // Each blocked operation is recognised under two spellings, a dotted lowercase form and an
        // uppercase code, both matched case-insensitively after trimming.
        var normalized = actionName.Trim();

        // Operations restricted from offline execution due to reconciliation dependencies:
        if (string.Equals(normalized, "sale.return", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "POS.RETURN", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "تسجيل المرتجعات واسترداد المبالغ يتطلب اتصالاً نشطاً بالخادم.";
            return false;
        }

        if (string.Equals(normalized, "sale.credit", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "POS.RECEIVABLE", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "البيع الآجل وذمم العملاء يتطلب اتصالاً نشطاً بالخادم.";
            return false;
        }

        if (string.Equals(normalized, "sale.mixed", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "الدفع المختلط (نقدي وإلكتروني) يتطلب اتصالاً نشطاً بالخادم.";
            return false;
        }

        if (string.Equals(normalized, "price.override", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "تجاوز الحد الأدنى المعتمد للسعر يتطلب اعتماداً مركزياً واتصالاً بالخادم.";
            return false;
        }

        if (string.Equals(normalized, "deliver.alternativeProof", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "REP.DELIVER_PROOF", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "اعتماد التسليم بإثبات بديل يتطلب موافقة مركزية واتصالاً بالخادم.";
            return false;
        }

        if (string.Equals(normalized, "deliver.unpaidBalance", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "REP.DELIVER_DUE", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "تسليم الجهاز مع وجود متبقٍ غير مسدد يتطلب اتصالاً بالخادم.";
            return false;
        }

        if (string.Equals(normalized, "shift.close", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "CASH.SHIFT_CLOSE", StringComparison.OrdinalIgnoreCase))
        {
            disallowReasonAr = "إقفال الوردية وترحيل الفروقات يتطلب اتصالاً نشطاً بالخادم.";
            return false;
        }

        // Any name not listed, including an unknown one, is allowed.
        disallowReasonAr = null;
        return true;
    }

    /// <summary>
    /// Validates whether a cash payment exceeds the remaining ticket cost or violates local cash safety limits.
    /// </summary>
    public static bool ValidateRepairPayment(
        long amountMinor,
        long remainingBalanceMinor,
        long maxPerOrderMinor,
        long currentConsumedWindowMinor,
        long maxWindowMinor,
        out string? errorMessageAr)
    {
        // Unlike ValidateCashLimits, a zero or negative payment is rejected with a message here.
        if (amountMinor <= 0)
        {
            errorMessageAr = "قيمة القبض النقدي يجب أن تكون أكبر من الصفر.";
            return false;
        }

        // Checked before the station limits, so overpaying a ticket is reported even when it is
        // within the cash limits. Example: 6000 against a remaining 5000 fails.
        if (amountMinor > remainingBalanceMinor)
        {
            // These messages use the current culture for the decimal separator. LeaseAndQuotaRules
            // formats with the invariant culture instead.
            errorMessageAr = $"المبلغ المطلوب تحصيله ({(amountMinor / 100.0):F2}) يتجاوز المتبقي على الطلب ({(remainingBalanceMinor / 100.0):F2}).";
            return false;
        }

        if (maxPerOrderMinor > 0 && amountMinor > maxPerOrderMinor)
        {
            errorMessageAr = $"المبلغ المطلوب ({(amountMinor / 100.0):F2}) يتجاوز سقف العملية الواحدة المصرح به للمحطة ({(maxPerOrderMinor / 100.0):F2}).";
            return false;
        }

        // Overflow of consumed plus amount throws. The amount still available is clamped at zero,
        // so an already overdrawn window reports 0.00 instead of a negative figure.
        if (maxWindowMinor > 0 && checked(currentConsumedWindowMinor + amountMinor) > maxWindowMinor)
        {
            var available = Math.Max(0, maxWindowMinor - currentConsumedWindowMinor);
            errorMessageAr = $"المبلغ المطلوب ({(amountMinor / 100.0):F2}) يتجاوز سقف نافذة المحطة المتبقي ({(available / 100.0):F2}).";
            return false;
        }

        errorMessageAr = null;
        return true;
    }

    /// <summary>
    /// Evaluates whether a local sale satisfies stock allocation limits and cash caps without server access.
    /// </summary>
    public static bool ValidateLocalSale(
        decimal quantity,
        decimal allocatedStockQuantity,
        long unitPriceMinor,
        long floorPriceMinor,
        string? paymentMethod,
        long currentConsumedWindowMinor,
        long maxPerOrderMinor,
        long maxWindowMinor,
        out string? errorMessageAr)
    {
        if (quantity <= 0m)
        {
            errorMessageAr = "الكمية المطلوبة للبيع يجب أن تكون أكبر من الصفر.";
            return false;
        }

        // Compares against the caller-supplied allocation only; the allocation is not reduced
        // here.
        if (quantity > allocatedStockQuantity)
        {
            errorMessageAr = $"الكمية المطلوبة ({quantity}) تتجاوز الحصة المحجوزة للمحطة ({allocatedStockQuantity}).";
            return false;
        }

        // A price equal to the floor passes.
        if (unitPriceMinor < floorPriceMinor)
        {
            errorMessageAr = $"سعر الوحدة ({(unitPriceMinor / 100.0):F2}) أقل من الحد الأدنى المعتمد للسعر ({(floorPriceMinor / 100.0):F2}).";
            return false;
        }

        // Only an exact case-insensitive "Cash" passes, and null or any other method fails. This
        // runs after the stock and price checks, so those errors are reported first.
        if (!string.Equals(paymentMethod, "Cash", StringComparison.OrdinalIgnoreCase))
        {
            errorMessageAr = "البيع المحلي في وضع عدم الاتصال متاح بالدفع النقدي الكامل فقط.";
            return false;
        }

        // Rounds half away from zero before casting. Example: 1.5 × 333 = 499.5 becomes 500 minor
        // units, which is the value checked against both cash limits.
        var lineTotal = (long)Math.Round(quantity * unitPriceMinor, MidpointRounding.AwayFromZero);

        if (maxPerOrderMinor > 0 && lineTotal > maxPerOrderMinor)
        {
            errorMessageAr = $"إجمالي الفاتورة ({(lineTotal / 100.0):F2}) يتجاوز سقف العملية الواحدة للمحطة ({(maxPerOrderMinor / 100.0):F2}).";
            return false;
        }

        // Uses the rounded line total, not the raw product, against the window.
        if (maxWindowMinor > 0 && checked(currentConsumedWindowMinor + lineTotal) > maxWindowMinor)
        {
            var available = Math.Max(0, maxWindowMinor - currentConsumedWindowMinor);
            errorMessageAr = $"إجمالي الفاتورة ({(lineTotal / 100.0):F2}) يتجاوز المتاح من سقف نافذة المحطة ({(available / 100.0):F2}).";
            return false;
        }

        errorMessageAr = null;
        return true;
    }

    /// <summary>
    /// Verifies whether station custody handling supports local delivery confirmation.
    /// Deliveries with unpaid balances or alternative proof sources are rejected offline.
    /// </summary>
    public static bool ValidateDelivery(
        bool isAlternativeProof,
        long unpaidBalanceMinor,
        out string? errorMessageAr)
    {
        // The alternative-proof check comes first, so a delivery failing both checks reports this
        // reason.
        if (isAlternativeProof)
        {
            errorMessageAr = "اعتماد التسليم بإثبات بديل يتطلب موافقة مركزية واتصالاً بالخادم.";
            return false;
        }

        // A zero or negative unpaid balance allows delivery.
        if (unpaidBalanceMinor > 0)
        {
            errorMessageAr = $"لا يمكن تسليم الجهاز مع وجود متبقٍ غير مسدد ({(unpaidBalanceMinor / 100.0):F2}) في وضع عدم الاتصال.";
            return false;
        }

        errorMessageAr = null;
        return true;
    }

    /// <summary>
    /// Computes an uppercase hexadecimal SHA256 hash of the payload.
    /// </summary>
    public static string ComputePayloadHash(string canonicalPayloadJson)
    {
        // UTF-8 bytes are hashed with SHA-256, and Convert.ToHexString gives 64 uppercase hex
        // characters. Callers comparing hashes must match that case.
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPayloadJson);
        var bytes = Encoding.UTF8.GetBytes(canonicalPayloadJson);
        var hashBytes = SHA256.HashData(bytes);
        return Convert.ToHexString(hashBytes);
    }
}
