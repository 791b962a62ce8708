/*
 * Immutable positional record giving an update check's outcome: two flags, both versions and the
 * installer details.
 */
namespace Dratelin.Contracts.Stations;

public sealed record DesktopUpdateCheckResultDto(
    bool UpdateAvailable,
    bool IsMandatory,
    string CurrentVersion,
    string LatestVersion,
    string DownloadUrl,
    string ReleaseNotesAr,
    string InstallerSha256,
    long PackageSizeBytes);
