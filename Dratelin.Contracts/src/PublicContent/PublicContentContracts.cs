/*
 * Declares immutable records for restoring a page revision and describing a desktop release.
 */
namespace Dratelin.Contracts.PublicContent;

public sealed record RestorePageRevisionRequest(Guid RevisionId, string? Notes = null);

/// <summary>
/// Carries the file size both as raw bytes and as preformatted text.
/// </summary>
public sealed record DesktopReleasePublicInfoDto(
    string Version,
    string Channel,
    string InstallerUrl,
    string Sha256Hash,
    long FileSizeBytes,
    string FormattedFileSize,
    DateTimeOffset ReleasedAtUtc,
    string MinimumWindowsVersion,
    IReadOnlyList<string> SystemRequirementsAr);
