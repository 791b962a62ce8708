/*
 * Immutable positional record holding one desktop release's version data, installer hash, download
 * link, and mandatory and active flags.
 */
using System;

namespace Dratelin.Contracts.Stations;

public sealed record DesktopReleaseDto(
    Guid Id,
    string Version,
    string Channel,
    string MinCompatibleVersion,
    string ReleaseNotesAr,
    long PackageSizeBytes,
    string InstallerSha256,
    string DownloadUrl,
    bool IsMandatory,
    bool IsActive,
    DateTimeOffset PublishedAtUtc);
