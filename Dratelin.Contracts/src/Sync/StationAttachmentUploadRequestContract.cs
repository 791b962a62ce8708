/*
 * Attachment upload request carrying the file content as a Base64 string, with a Sha256Hex value
 * beside it.
 */
namespace Dratelin.Contracts.Sync;

public sealed record StationAttachmentUploadRequestContract(
    Guid OperationId,
    Guid AttachmentId,
    Guid TargetId,
    string FileName,
    string Base64Content,
    string Sha256Hex);
