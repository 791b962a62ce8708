/*
 * Immutable records carrying a tenant's public portal page and the request and response shapes for
 * repair-order tracking grants.
 */
namespace Dratelin.Contracts.Portal;

/// <summary>
/// Branches, brands and services are carried as raw JSON strings rather than typed collections.
/// </summary>
public sealed record PublicTenantPageResponse(
    Guid Id,
    Guid TenantId,
    int RevisionNumber,
    string Slug,
    string DisplayNameAr,
    string? TaglineAr,
    string? AboutAr,
    string? CoverImageUrl,
    string? AvatarImageUrl,
    string? ContactPhone,
    string? ContactEmail,
    string PublishedBranchesJson,
    string SupportedBrandsJson,
    string ServicesJson,
    string Status,
    DateTime? PublishedAtUtc);

/// <summary>
/// LifetimeDays and MaxUses are null when the caller omits them.
/// </summary>
public sealed record CreateTrackingGrantRequest(
    Guid BranchId,
    Guid RepairOrderId,
    string Purpose,
    int? LifetimeDays = null,
    int? MaxUses = null);

/// <summary>
/// Unlike the request, MaxUses and ExpiresAtUtc always hold a value here.
/// </summary>
public sealed record TrackingGrantResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid RepairOrderId,
    string RepairOrderNumber,
    string GrantToken,
    string Purpose,
    string Status,
    DateTime ExpiresAtUtc,
    int MaxUses,
    int UseCount,
    DateTime? LastUsedAtUtc,
    string TrackingUrl);
