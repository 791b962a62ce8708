/*
 * Immutable records exchanged with the desktop worker: a sale's outcome, and a request to stage an
 * order attachment with its result.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopCreateSaleResultContract(
    bool Succeeded,
    Guid SaleId,
    Guid OperationId,
    string VoucherNumber,
    long TotalAmountMinor,
    decimal RemainingAllocatedStock,
    long RemainingCashWindowMinor,
    string MessageAr);

/// <summary>
/// Callers send file bytes Base64-encoded; NotesAr is optional and defaults to null.
/// </summary>
public sealed record DesktopStageAttachmentRequestContract(
    Guid OperationId,
    Guid OrderId,
    string FileName,
    string Base64Content,
    string? NotesAr = null);

public sealed record DesktopStageAttachmentResultContract(
    bool Succeeded,
    Guid AttachmentId,
    Guid OperationId,
    string FileName,
    int ByteLength,
    string Sha256Hex,
    string EncryptedFilePath,
    string MessageAr);
