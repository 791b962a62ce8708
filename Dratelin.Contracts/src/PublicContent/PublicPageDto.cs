/*
 * Immutable record describing a public page; ActiveRevisionId may be null, and the update time
 * carries an offset.
 */
namespace Dratelin.Contracts.PublicContent;

public sealed record PublicPageDto(
    Guid Id,
    string Slug,
    string Title,
    string Subtitle,
    string HeroSceneId,
    string SeoDescription,
    Guid? ActiveRevisionId,
    DateTimeOffset UpdatedAtUtc);
