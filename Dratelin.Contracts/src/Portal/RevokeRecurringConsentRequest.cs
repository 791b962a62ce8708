namespace Dratelin.Contracts.Portal;

/// <summary>
/// طلب إلغاء شروط القبض المستقبلية.
/// </summary>
public sealed record RevokeRecurringConsentRequest(
    string ReasonAr);
