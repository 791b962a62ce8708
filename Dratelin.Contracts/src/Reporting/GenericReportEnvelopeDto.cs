namespace Dratelin.Contracts.Reporting;

/// <summary>
/// المغلِّف العام المشترك للتقارير التشغيلية: نوع التقرير، العنوان،
/// ختم زمني UTC للإصدار، العدد الإجمالي، الصفوف، وملخصات عددية
/// بالوحدة الصغرى.
/// </summary>
public sealed record GenericReportEnvelopeDto(
    string ReportKind,
    string TitleAr,
    DateTimeOffset GeneratedAtUtc,
    int TotalCount,
    IReadOnlyList<GenericReportRowDto> Rows,
    IReadOnlyDictionary<string, long> NumericSummariesMinor);
