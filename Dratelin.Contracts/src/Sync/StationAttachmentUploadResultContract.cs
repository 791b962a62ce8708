/*
 * Upload outcome record reporting success, the attachment's Sha256Hex, its byte length and a
 * MessageAr text.
 */
namespace Dratelin.Contracts.Sync;

public sealed record StationAttachmentUploadResultContract(
    bool Succeeded,
    Guid AttachmentId,
    string Sha256Hex,
    long ByteLength,
    string MessageAr);
