/*
 * Stores a station's enrollment as one JSON file in a given directory, with the station token
 * encrypted through the injected protector under a fixed scope. SaveEnrollment encrypts the token,
 * Base64-encodes it and writes the record. LoadEnrollment reverses those steps and returns the
 * token in plain text. ClearEnrollment deletes the file. IsEnrolled reports only whether the file
 * exists, so a present but unreadable file still counts as enrolled until loading fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Bridge;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Workers;

namespace Dratelin.Desktop.Runtime.Enrollment;

/// <summary>
/// On-disk shape; the token appears only as protected Base64, and SaveEnrollment always writes
/// FormatVersion 1.
/// </summary>
public sealed record PersistedStationEnrollment(
    int FormatVersion,
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationCode,
    string StationEpoch,
    string ProtectedTokenBase64,
    DateTimeOffset EnrolledAtUtc);

/// <summary>
/// In-memory result of loading, holding the decrypted token.
/// </summary>
public sealed record StationEnrollmentCredentials(
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationCode,
    string StationEpoch,
    string StationToken,
    DateTimeOffset EnrolledAtUtc);

public sealed class StationEnrollmentManager
{
    /// <summary>
    /// Passed to both Protect and Unprotect; files saved under one value are read back by
    /// unprotecting with the same value.
    /// </summary>
    private const string TokenProtectionScope = "dratelin.desktop.station.token.v1";
    private readonly string _enrollmentFilePath;
    private readonly IDesktopSecretProtector _protector;

    /// <summary>
    /// Throws on a null, empty or whitespace directory or a null protector, and creates the
    /// directory if it does not exist.
    /// </summary>
    public StationEnrollmentManager(string stationDirectory, IDesktopSecretProtector protector)
    {
        if (string.IsNullOrWhiteSpace(stationDirectory))
            throw new ArgumentException("Station directory cannot be empty.", nameof(stationDirectory));

        _protector = protector ?? throw new ArgumentNullException(nameof(protector));

        Directory.CreateDirectory(stationDirectory);
        _enrollmentFilePath = Path.Combine(stationDirectory, "station-enrollment.v1.json");
    }

    public string EnrollmentFilePath => _enrollmentFilePath;

    public bool IsEnrolled => File.Exists(_enrollmentFilePath);

    public void SaveEnrollment(EnrollStationResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // The token is UTF-8 encoded here and decoded as UTF-8 in LoadEnrollment; the two must
        // stay in step.
        var plainTokenBytes = Encoding.UTF8.GetBytes(response.StationToken);
        var protectedBytes = _protector.Protect(plainTokenBytes, TokenProtectionScope);
        var protectedBase64 = Convert.ToBase64String(protectedBytes);

        var persisted = new PersistedStationEnrollment(
            FormatVersion: 1,
            StationId: response.StationId,
            TenantId: response.TenantId,
            BranchId: response.BranchId,
            StationCode: response.StationCode,
            StationEpoch: response.StationEpoch,
            ProtectedTokenBase64: protectedBase64,
            EnrolledAtUtc: response.EnrolledAtUtc
        );

        // Writing to a side file and then moving it over the target means a failure during
        // WriteAllText leaves any earlier enrollment file untouched. Overwrite lets re-enrollment
        // replace the old file.
        var tempPath = _enrollmentFilePath + ".tmp";
        var json = JsonSerializer.Serialize(persisted);
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        File.Move(tempPath, _enrollmentFilePath, overwrite: true);
    }

    public StationEnrollmentCredentials? LoadEnrollment()
    {
        // Returns null only when the file is absent; malformed JSON or Base64, or a failed
        // unprotect, surfaces as an exception.
        if (!IsEnrolled)
            return null;

        var json = File.ReadAllText(_enrollmentFilePath, Encoding.UTF8);
        var persisted = JsonSerializer.Deserialize<PersistedStationEnrollment>(json)
            ?? throw new CryptographicException("Enrolled station data is corrupted.");

        var protectedBytes = Convert.FromBase64String(persisted.ProtectedTokenBase64);
        var plainTokenBytes = _protector.Unprotect(protectedBytes, TokenProtectionScope);
        var plainToken = Encoding.UTF8.GetString(plainTokenBytes);

        return new StationEnrollmentCredentials(
            StationId: persisted.StationId,
            TenantId: persisted.TenantId,
            BranchId: persisted.BranchId,
            StationCode: persisted.StationCode,
            StationEpoch: persisted.StationEpoch,
            StationToken: plainToken,
            EnrolledAtUtc: persisted.EnrolledAtUtc
        );
    }

    public void ClearEnrollment()
    {
        // Does nothing if the file is absent; only the enrollment file is removed, not the
        // directory.
        if (File.Exists(_enrollmentFilePath))
        {
            File.Delete(_enrollmentFilePath);
        }
    }
}
