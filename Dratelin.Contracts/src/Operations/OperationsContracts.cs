/*
 * Immutable positional records carried by operations endpoints: a package qualification result,
 * backup manifest entries and the request that creates them, and a restore drill request that
 * points at a stored manifest.
 */
namespace Dratelin.Contracts.Operations;

/// <summary>
/// IsQualified is a separate value; nothing here derives it from the three check flags.
/// </summary>
public sealed record QualifyPackageResponse(
    bool IsQualified,
    string ReasonAr,
    bool IsChecksumValid,
    bool IsPublisherValid,
    bool IsVersionCompatible);

// Backup Manifest
public sealed record BackupManifestItemContract(
    Guid Id,
    string BackupIdentifier,
    DateTimeOffset SnapshotPointUtc,
    string DatabaseSnapshotRef,
    string StorageSnapshotRef,
    string EncryptionKeyVersion,
    bool IsConsistent,
    long SizeBytes,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// TenantsJson is a plain string, so these records never parse or validate it.
/// </summary>
public sealed record CreateBackupManifestRequest(
    string BackupIdentifier,
    DateTimeOffset SnapshotPointUtc,
    string DatabaseSnapshotRef,
    string StorageSnapshotRef,
    string EncryptionKeyVersion,
    string TenantsJson,
    long SizeBytes);

public sealed record ExecuteRestoreDrillRequest(
    Guid BackupManifestId,
    string DrillNameAr,
    double ActualRpoMinutes,
    double ActualRtoMinutes,
    string NotesAr);
