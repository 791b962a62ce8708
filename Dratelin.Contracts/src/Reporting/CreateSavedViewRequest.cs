namespace Dratelin.Contracts.Reporting;

/// <summary>
/// طلب إنشاء عرض محفوظ جديد: الفرع، نوع العرض، الاسم العربي، قيمة
/// الفلتر كنص JSON واحد، وعلم الافتراضية.
/// </summary>
public sealed record CreateSavedViewRequest(
    Guid BranchId,
    string ViewKind,
    string NameAr,
    string FilterPayloadJson,
    bool IsDefault);
