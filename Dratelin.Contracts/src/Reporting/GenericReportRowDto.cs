namespace Dratelin.Contracts.Reporting;

/// <summary>
/// الصف العام لأي تقرير تشغيلي: مرجع، عنوان، فئة، حالة، مبلغ بالوحدة الصغرى،
/// تاريخ وقوع الحركة، وخصائص إضافية على شكل أزواج مفتاح وقيمة.
/// </summary>
public sealed record GenericReportRowDto(
    string Reference,
    string TitleAr,
    string CategoryAr,
    string StatusAr,
    long AmountMinor,
    DateTimeOffset OccurredAtUtc,
    IReadOnlyDictionary<string, string> ExtraAttributes);
