/*
 * Request carrying draft hero text and JSON strings, each of which may be null.
 */
namespace Dratelin.Contracts.PublicContent;

public sealed record SavePageDraftRequest(
    string? HeroTitleAr,
    string? HeroLeadAr,
    string? ContentSectionsJson,
    string? SeoMetaJson);
