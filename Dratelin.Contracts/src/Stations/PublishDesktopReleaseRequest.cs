/*
 * Immutable positional record with the input for publishing a release; unlike DesktopReleaseDto,
 * it has no Id, IsActive or PublishedAtUtc.
 */
namespace Dratelin.Contracts.Stations;

public sealed record PublishDesktopReleaseRequest(
    string Version,
    string Channel,
    string MinCompatibleVersion,
    string ReleaseNotesAr,
    long PackageSizeBytes,
    string InstallerSha256,
    string DownloadUrl,
    bool IsMandatory);
