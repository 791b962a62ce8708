/*
 * Carries an immutable summary of one center, including its count of active stations.
 */
namespace Dratelin.Contracts.Platform;

public sealed record PlatformCenterSummaryDto(
    Guid Id,
    string Slug,
    string DisplayName,
    string CountryCode,
    string CurrencyCode,
    string Status,
    int ActiveStationsCount,
    DateTimeOffset CreatedAtUtc);
