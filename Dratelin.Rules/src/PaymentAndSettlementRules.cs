/*
 * Holds the decision rules for payment callbacks, settlement and refunds. Each method takes plain
 * values and returns a string, bool or outcome enum, and no state is shared.
 * CalculatePaymobCallbackHmac builds an HMAC-SHA512 over callback fields, and VerifyPaymobHmac
 * recomputes it and compares it with the received value. The evaluation methods test their
 * conditions in a fixed order, and the first condition that holds decides the outcome.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules;

public static class PaymentAndSettlementRules
{
    public static string CalculatePaymobCallbackHmac(
        PaymobCallbackFields fields,
        string hmacSecret)
    {
        // An empty secret yields an empty string rather than a MAC. VerifyPaymobHmac rejects null
        // or whitespace secrets before calling here.
        if (string.IsNullOrEmpty(hmacSecret))
        {
            return string.Empty;
        }

        // Fields are joined with no separator in this fixed order, and a null counts as empty.
        // Reordering, adding or dropping a field changes every MAC.
        var concatenatedString = string.Concat([
            fields.AmountCents ?? string.Empty,
            fields.CreatedAt ?? string.Empty,
            fields.Currency ?? string.Empty,
            fields.ErrorOccured ?? string.Empty,
            fields.HasParentTransaction ?? string.Empty,
            fields.Id ?? string.Empty,
            fields.IntegrationId ?? string.Empty,
            fields.Is3dSecure ?? string.Empty,
            fields.IsAuth ?? string.Empty,
            fields.IsCapture ?? string.Empty,
            fields.IsRefunded ?? string.Empty,
            fields.IsStandalonePayment ?? string.Empty,
            fields.IsVoided ?? string.Empty,
            fields.OrderId ?? string.Empty,
            fields.Owner ?? string.Empty,
            fields.Pending ?? string.Empty,
            fields.SourceDataPan ?? string.Empty,
            fields.SourceDataSubType ?? string.Empty,
            fields.SourceDataType ?? string.Empty,
            fields.Success ?? string.Empty
        ]);

        byte[] secretKeyBytes = Encoding.UTF8.GetBytes(hmacSecret);
        byte[] payloadBytes = Encoding.UTF8.GetBytes(concatenatedString);

        using var hmac = new HMACSHA512(secretKeyBytes);
        byte[] computedMacBytes = hmac.ComputeHash(payloadBytes);
        // SHA-512 gives 64 bytes, so the result is 128 lowercase hex characters.
        return Convert.ToHexStringLower(computedMacBytes);
    }

    public static bool VerifyPaymobHmac(
        PaymobCallbackFields fields,
        string receivedHmac,
        string hmacSecret)
    {
        if (string.IsNullOrWhiteSpace(receivedHmac) || string.IsNullOrWhiteSpace(hmacSecret))
        {
            return false;
        }

        var calculatedHex = CalculatePaymobCallbackHmac(fields, hmacSecret);
        var computedBytes = Encoding.UTF8.GetBytes(calculatedHex.ToLowerInvariant());
        // The received value is trimmed and lowercased, so uppercase hex or surrounding spaces
        // still match.
        var receivedBytes = Encoding.UTF8.GetBytes(receivedHmac.Trim().ToLowerInvariant());

        // Values of unequal length are rejected before the fixed-time comparison, which checks
        // every byte without stopping at the first difference.
        if (computedBytes.Length != receivedBytes.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            computedBytes,
            receivedBytes);
    }

    public static PaymentMatchOutcome EvaluatePaymentMatch(
        long expectedAmountMinor,
        string expectedCurrency,
        long receivedAmountMinor,
        string receivedCurrency,
        bool isSuccess,
        bool isPending,
        bool errorOccurred,
        bool isVoided,
        bool isRefunded)
    {
        // Failure flags come before everything else, so a voided payment with the correct amount
        // still reports TransactionFailed.
        if (errorOccurred || isVoided || isRefunded)
        {
            return PaymentMatchOutcome.TransactionFailed;
        }

        // Currencies are compared trimmed and case-insensitively, so "usd" matches " USD ".
        if (!string.Equals(expectedCurrency.Trim(), receivedCurrency.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return PaymentMatchOutcome.CurrencyMismatch;
        }

        if (expectedAmountMinor != receivedAmountMinor)
        {
            return PaymentMatchOutcome.AmountMismatch;
        }

        // Pending is checked before success, so a callback with both flags set is MatchedPending.
        // A callback with neither flag set falls through to TransactionFailed.
        if (isPending)
        {
            return PaymentMatchOutcome.MatchedPending;
        }

        if (isSuccess)
        {
            return PaymentMatchOutcome.MatchedSuccess;
        }

        return PaymentMatchOutcome.TransactionFailed;
    }

    public static SettlementActionOutcome EvaluateSettlementAction(
        bool isDuplicateTransaction,
        bool isInvoiceAlreadyPaid,
        bool isRenewal,
        bool isUpgrade)
    {
        // Precedence runs duplicate, already paid, upgrade, then renewal. When isUpgrade and
        // isRenewal are both true, the result is UpgradeSubscription.
        if (isDuplicateTransaction)
        {
            return SettlementActionOutcome.DuplicateTransactionIgnored;
        }

        if (isInvoiceAlreadyPaid)
        {
            return SettlementActionOutcome.OverpaymentReview;
        }

        if (isUpgrade)
        {
            return SettlementActionOutcome.UpgradeSubscription;
        }

        if (isRenewal)
        {
            return SettlementActionOutcome.RenewSubscription;
        }

        return SettlementActionOutcome.ActivateSubscription;
    }

    public static RefundEligibilityOutcome ValidateRefundEligibility(
        long settledAmountMinor,
        long alreadyRefundedAmountMinor,
        long requestedRefundMinor)
    {
        // The amount check comes first, so a zero request against a fully refunded payment reports
        // ZeroOrNegativeAmount.
        if (requestedRefundMinor <= 0L)
        {
            return RefundEligibilityOutcome.ZeroOrNegativeAmount;
        }

        // The capacity is clamped at zero, so an over-refunded record reads as fully refunded. For
        // example, settled 10000 and refunded 4000 leave 6000: a 7000 request exceeds the balance
        // and a 6000 request is eligible.
        var remainingCapacity = Math.Max(0L, settledAmountMinor - alreadyRefundedAmountMinor);

        if (remainingCapacity == 0L)
        {
            return RefundEligibilityOutcome.AlreadyFullyRefunded;
        }

        if (requestedRefundMinor > remainingCapacity)
        {
            return RefundEligibilityOutcome.ExceedsSettledBalance;
        }

        return RefundEligibilityOutcome.Eligible;
    }

    public static bool IsKioskCodeExpired(DateTimeOffset issuedAtUtc, TimeSpan validityWindow, DateTimeOffset nowUtc)
    {
        var expirationUtc = issuedAtUtc + validityWindow;
        // The comparison is strict, so a code issued at 10:00 with a 15-minute window is still
        // valid at exactly 10:15 and expired just after.
        return nowUtc > expirationUtc;
    }
}
