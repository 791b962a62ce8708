/*
 * Immutable record describing one page revision: its hero text, content and SEO JSON as strings,
 * status, author, creation time and row version.
 */
namespace Dratelin.Contracts.PublicContent;

public sealed record PageRevisionDto(
    Guid Id,
    Guid PageId,
    int RevisionNumber,
    string? HeroTitleAr,
    string? HeroLeadAr,
    string? ContentSectionsJson,
    string? SeoMetaJson,
    string Status,
    Guid AuthorAdminUserId,
    string AuthorAdminName,
    DateTimeOffset CreatedAtUtc,
    long RowVersion);
