namespace Dratelin.Contracts.Documents;

/// <summary>
/// Represents a short-lived download ticket issued for a private attachment.
/// </summary>
public sealed record AttachmentDownloadTicketContract(
    Guid AttachmentId,
    Guid TicketId,
    string TicketToken,
    string DownloadUrl,
    string FileNameSanitized,
    string ContentType,
    long SizeBytes,
    int ExpiresInSeconds,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);
