/*
 * Two immutable positional records carry the data for publishing a release manifest and for
 * qualifying a candidate package, with no checks on their string values.
 */
using System;

namespace Dratelin.Contracts.Operations;

public sealed record PublishReleaseManifestRequest(
    string BuildId,
    string SemanticVersion,
    string Channel,
    string MinSupportedDesktopVersion,
    string MinSupportedApiVersion,
    string PostgresSchemaVersion,
    string PackageFileName,
    string PackageChecksumSha256,
    string PublisherThumbprint);

/// <summary>
/// Of the thumbprint fields, only the candidate's is declared nullable.
/// </summary>
public sealed record QualifyPackageRequest(
    Guid ReleaseManifestId,
    string CandidateVersion,
    string CandidateFileName,
    string CandidateChecksumSha256,
    string? CandidatePublisherThumbprint,
    string CandidateChannel);
