namespace Dratelin.Contracts.Platform;

/// <summary>
/// Represents the PlatformDiagnosticsSummaryDto.
/// </summary>
public sealed record PlatformDiagnosticsSummaryDto(
    DateTimeOffset TimestampUtc,
    string Environment,
    int ActiveCentersCount,
    int ActiveStationsCount,
    int OpenSupportTicketsCount,
    int ActiveGrantsCount,
    string DatabaseStatus);
