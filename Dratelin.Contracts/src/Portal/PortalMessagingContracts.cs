/*
 * Positional records that carry portal message send requests, dispatch results and recurring card
 * consent requests, compared by value.
 */
namespace Dratelin.Contracts.Portal;

/// <summary>
/// Carries a template code plus parameters rather than a message body; a null ScheduledAtUtc leaves
/// the schedule unset.
/// </summary>
public sealed record SendFormalMessageRequest(
    Guid BranchId,
    string RecipientPhone,
    string RecipientName,
    string Channel,
    string TemplateCode,
    IReadOnlyDictionary<string, string> TemplateParameters,
    DateTime? ScheduledAtUtc);

/// <summary>
/// Provider message id, error text and timestamps are nullable, so they may be absent.
/// </summary>
public sealed record MessageDispatchResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string RecipientPhone,
    string RecipientName,
    string Channel,
    string TemplateCode,
    string RenderedBodyAr,
    string Status,
    string ProviderKind,
    string? ProviderMessageId,
    string? ErrorMessageAr,
    int RetryCount,
    DateTime? ScheduledAtUtc,
    DateTime? DispatchedAtUtc,
    DateTime? DeliveredAtUtc,
    DateTime CreatedAtUtc);

/// <summary>
/// The record checks no format or range on these strings or the long amount.
/// </summary>
public sealed record CreateRecurringConsentRequest(
    string PlanCode,
    string CardToken,
    string MaskedPan,
    string CardBrand,
    string CardExpiry,
    string BillingCycle,
    long AmountMinor,
    string Currency);
