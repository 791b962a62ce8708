/*
 * Immutable records that carry payment initiation results, settlement snapshots, and the reconcile
 * and refund request bodies.
 */
using System;

namespace Dratelin.Contracts.Billing;

/// <summary>
/// The checkout URL and kiosk fields are nullable, so a result may leave any of them unset.
/// </summary>
public sealed record PaymentInitiationResultDto(
    Guid AttemptId,
    Guid InvoiceId,
    string ChannelKind,
    string Status,
    string? HostedCheckoutUrl,
    string? KioskBillReference,
    DateTimeOffset? KioskExpiresAtUtc,
    string InstructionsAr);

/// <summary>
/// Amounts are held as long values, paired with a currency code.
/// </summary>
public sealed record BillingSettlementDto(
    Guid SettlementId,
    Guid InvoiceId,
    Guid TenantId,
    Guid? AttemptId,
    string TransitionType,
    string Status,
    long SettledAmountMinor,
    string CurrencyCode,
    string ProviderTransactionId,
    Guid? ReviewerUserId,
    string? ReviewNotes,
    DateTimeOffset? ReconciledAtUtc,
    DateTimeOffset CreatedAtUtc);

public sealed record ReconcileSettlementRequest(bool Approve, string? Notes);
public sealed record ProcessRefundRequest(long AmountMinor, string Reason);
