namespace Dratelin.Contracts.Documents;

/// <summary>
/// Represents the response returned after a private attachment deletion attempt.
/// </summary>
public sealed record DeletePrivateAttachmentResponseContract(
    Guid AttachmentId,
    Guid ReservationId,
    long ReleasedBytes,
    DateTimeOffset DeletedAtUtc);
