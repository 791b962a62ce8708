/*
 * Immutable record joining a page's identity and SEO fields with its active revision's text;
 * ActiveRevisionId and PublishedAtUtc are nullable.
 */
namespace Dratelin.Contracts.PublicContent;

public sealed record PublicPageDetailDto(
    Guid Id,
    string Slug,
    string Title,
    string? Subtitle,
    string? HeroSceneId,
    string? SeoDescription,
    Guid? ActiveRevisionId,
    int ActiveRevisionNumber,
    string? HeroTitleAr,
    string? HeroLeadAr,
    string? ContentSectionsJson,
    string? SeoMetaJson,
    DateTimeOffset? PublishedAtUtc);
