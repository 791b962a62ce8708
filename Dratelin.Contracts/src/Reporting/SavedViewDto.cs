namespace Dratelin.Contracts.Reporting;

/// <summary>
/// الصف العام لعرض محفوظ مُجاب للعميل. يكشف الهوية والفرع والمستخدم
/// ونوع العرض والاسم العربي، وقيمة الفلتر كنص JSON معتمَد، وعلم
/// الافتراضية، وبصمتي الإنشاء والتعديل بصيغة UTC.
/// </summary>
public sealed record SavedViewDto(
    Guid Id,
    Guid BranchId,
    Guid UserId,
    string ViewKind,
    string NameAr,
    string FilterPayloadJson,
    bool IsDefault,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
