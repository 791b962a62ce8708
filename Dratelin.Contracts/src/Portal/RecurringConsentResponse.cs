namespace Dratelin.Contracts.Portal;

/// <summary>
/// استجابة تفاصيل شروط القبض المستقبلية (آمنة ومخففة لواجهة المالك).
/// </summary>
public sealed record RecurringConsentResponse(
    Guid Id,
    Guid TenantId,
    string PlanCode,
    string MaskedPan,
    string CardBrand,
    string CardExpiry,
    string BillingCycle,
    long AmountMinor,
    string Currency,
    string Status,
    DateTime NextBillingDateUtc,
    DateTime? LastBilledAtUtc,
    string? LastTransactionRef,
    DateTime ConsentRecordedAtUtc,
    DateTime? RevokedAtUtc,
    string? RevocationReasonAr);
