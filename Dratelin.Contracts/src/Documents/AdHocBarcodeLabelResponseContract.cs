/*
 * Immutable positional record that returns the outcome of one ad hoc barcode label execution.
 */
namespace Dratelin.Contracts.Documents;

/// <summary>
/// The nullable SnapshotId and SharpPngPreviewBase64 may be absent, and the payload travels as
/// Base64 text.
/// </summary>
public sealed record AdHocBarcodeLabelResponseContract(
    Guid ExecutionLogId,
    Guid? SnapshotId,
    string ProfileCode,
    string BarcodeValue,
    string OutputFormat,
    string ContentType,
    string PayloadBase64,
    string? SharpPngPreviewBase64,
    int WidthPx,
    int HeightPx,
    string Sha256Hex,
    DateTimeOffset ExecutedAtUtc);
