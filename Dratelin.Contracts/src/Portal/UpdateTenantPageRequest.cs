/*
 * Immutable request holding the editable content of a tenant page in one record.
 */
namespace Dratelin.Contracts.Portal;

/// <summary>
/// The display name and the three JSON-named strings are non-nullable; every other field may be
/// null.
/// </summary>
public sealed record UpdateTenantPageRequest(
    string DisplayNameAr,
    string? TaglineAr,
    string? AboutAr,
    string? CoverImageUrl,
    string? AvatarImageUrl,
    string? ContactPhone,
    string? ContactEmail,
    string PublishedBranchesJson,
    string SupportedBrandsJson,
    string ServicesJson
);
