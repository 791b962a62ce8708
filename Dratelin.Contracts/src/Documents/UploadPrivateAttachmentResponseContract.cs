namespace Dratelin.Contracts.Documents;

/// <summary>
/// Represents the response returned after a private attachment upload finalization attempt.
/// </summary>
public sealed record UploadPrivateAttachmentResponseContract(
    PrivateAttachmentSummaryContract Attachment,
    Guid ReservationId,
    long QuotaUsedBytes,
    long QuotaRemainingBytes,
    long QuotaLimitBytes);
