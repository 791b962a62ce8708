/*
 * Records holding a parsed CSV table's headers and numbered rows, plus a validity flag and error
 * message.
 */
namespace Dratelin.Rules;

public sealed record ParsedCsvTable(IReadOnlyList<string> Headers, IReadOnlyList<ParsedCsvRow> Rows);
public sealed record ParsedCsvRow(int RowNumber, IReadOnlyList<string> Cells);
public sealed record CsvParseResult(bool IsValid, ParsedCsvTable Table, string ErrorMessageAr);
