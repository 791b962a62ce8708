/*
 * Immutable records carrying a payment attempt's state and the requests that start a payment or
 * submit proof of a manual transfer.
 */
namespace Dratelin.Contracts.Billing;

/// <summary>
/// AmountMinor holds a whole number of minor currency units; status and kind values are plain
/// strings rather than enums.
/// </summary>
public sealed record PaymentAttemptDto(
    Guid AttemptId,
    Guid InvoiceId,
    string ProviderKind,
    string ChannelKind,
    string Environment,
    long AmountMinor,
    string CurrencyCode,
    string Status,
    string? ProviderOrderId,
    string? ProviderTransactionId,
    string? KioskBillReference,
    DateTimeOffset? KioskExpiresAtUtc,
    Guid? ManualProofAttachmentId,
    string? HostedCheckoutUrl,
    string? FailureReason,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record InitiatePaymentRequest(Guid InvoiceId, string ChannelKind, string ReturnUrl);

/// <summary>
/// The proof is referenced only by attachment id; reference number, sender and notes may be null.
/// </summary>
public sealed record SubmitManualTransferProofRequest(
    Guid InvoiceId,
    string ChannelKind,
    Guid AttachmentId,
    string? ReferenceNumber,
    string? SenderName,
    string? Notes);
