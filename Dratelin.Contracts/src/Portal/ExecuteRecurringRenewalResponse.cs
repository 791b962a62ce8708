namespace Dratelin.Contracts.Portal;

/// <summary>
/// استجابة تنفيذ التجديد الآلي التلقائي بـ MIT (Merchant Initiated Transaction).
/// </summary>
public sealed record ExecuteRecurringRenewalResponse(
    bool Success,
    string? MessageAr,
    string? TransactionRef,
    DateTime? NextBillingDateUtc);
