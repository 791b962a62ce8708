namespace Dratelin.Contracts.Reporting;

/// <summary>
/// طلب تحديث عرض محفوظ قائم: يحمل الاسم العربي وقيمة الفلتر وعلم
/// الافتراضية فقط، دون الفرع أو المستخدم أو نوع العرض.
/// </summary>
public sealed record UpdateSavedViewRequest(
    string NameAr,
    string FilterPayloadJson,
    bool IsDefault);
