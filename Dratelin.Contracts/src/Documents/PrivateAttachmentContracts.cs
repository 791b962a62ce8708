/*
 * Defines the data shapes exchanged for private attachments: an upload request that carries the
 * file body as base64 text, with default category, file name and content type; a metadata-only
 * summary of a stored attachment; and a list response wrapping summaries.
 */
namespace Dratelin.Contracts.Documents;

/// <summary>JSON upload envelope where <c>PayloadBase64</c> carries the attachment body.</summary>
public sealed record UploadPrivateAttachmentJsonRequest(
    Guid? BranchId,
    string OwnerEntityType,
    Guid OwnerEntityId,
    string AttachmentCategory = "GENERAL_PHOTO",
    string FileName = "upload.png",
    string ContentType = "image/png",
    string PayloadBase64 = "",
    Guid? StationId = null,
    Guid? OperationId = null);

/// <summary>Metadata-only summary of a private attachment.</summary>
public sealed record PrivateAttachmentSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid? BranchId,
    string OwnerEntityType,
    Guid OwnerEntityId,
    string AttachmentCategory,
    string StorageProvider,
    string OriginalFileNameSanitized,
    string ContentType,
    long OriginalByteLength,
    long SizeBytes,
    int WidthPx,
    int HeightPx,
    string Sha256Hex,
    string ScanStatus,
    string LifecycleStatus,
    Guid UploadedByUserId,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// TotalCount is set separately from Items, and nothing here requires it to equal Items.Count.
/// </summary>
public sealed record PrivateAttachmentListResponseContract(
    IReadOnlyList<PrivateAttachmentSummaryContract> Items,
    int TotalCount);
