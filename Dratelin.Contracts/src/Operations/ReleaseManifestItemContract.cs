/*
 * An immutable positional record describes one stored release manifest, adding an identifier,
 * revocation state, publisher name and creation time to the published fields.
 */
using System;

namespace Dratelin.Contracts.Operations;

public sealed record ReleaseManifestItemContract(
    Guid Id,
    string BuildId,
    string SemanticVersion,
    string Channel,
    string MinSupportedDesktopVersion,
    string MinSupportedApiVersion,
    string PostgresSchemaVersion,
    string PackageFileName,
    string PackageChecksumSha256,
    string PublisherThumbprint,
    bool IsRevoked,
    string? RevocationReasonAr,
    string PublishedByAdminName,
    DateTimeOffset CreatedAtUtc);
