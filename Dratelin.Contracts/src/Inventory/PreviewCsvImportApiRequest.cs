/*
 * Carries raw CSV text, its file name and a target kind for an import preview; the column mapping
 * and source channel may be omitted.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record PreviewCsvImportApiRequest(
    Guid? OperationId,
    string TargetKindCode,
    string FileName,
    string CsvContent,
    IReadOnlyDictionary<string, string?>? ColumnMapping = null,
    string SourceChannel = "WEB");
