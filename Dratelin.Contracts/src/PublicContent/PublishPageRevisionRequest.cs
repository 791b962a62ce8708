/*
 * Request naming the revision to publish; Notes defaults to null when omitted.
 */
namespace Dratelin.Contracts.PublicContent;

public sealed record PublishPageRevisionRequest(Guid RevisionId, string? Notes = null);
