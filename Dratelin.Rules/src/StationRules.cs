using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Dratelin.Rules;

/// <summary>
/// Authoritative domain rules for Station Epoch versioning and Spare-Tire Update Mechanism.
/// </summary>
public static partial class StationRules
{
    /// <summary>
    /// Regex matching any offline station key, voucher number, or invoice number embedding StationEpoch:
    /// Pattern: ^S(\d+)E(\d+)$ (e.g. "S1E1", "S2E5").
    /// </summary>
    [GeneratedRegex(@"^[Ss](?<station>\d+)[Ee](?<epoch>\d+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex StationEpochRegex();

    /// <summary>
    /// Formats station number and epoch into canonical token: S{StationNumber}E{Epoch}.
    /// </summary>
    /// <param name="stationNumber">Positive ordinal number allocated by Control Center.</param>
    /// <param name="epoch">Update version epoch offset (starts at 1).</param>
    /// <returns>Canonical epoch token string.</returns>
    public static string FormatStationEpoch(int stationNumber, int epoch)
    {
        if (stationNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stationNumber), "Station number must be greater than zero.");
        }

        if (epoch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch), "Epoch must be greater than zero.");
        }

        // The invariant culture keeps digits ASCII no matter what the thread's culture is.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"S{stationNumber}E{epoch}");
    }

    /// <summary>
    /// Attempts to parse a canonical epoch token (e.g. "S1E2").
    /// </summary>
    /// <param name="epochString">String token to parse.</param>
    /// <param name="stationNumber">Extracted station number.</param>
    /// <param name="epoch">Extracted epoch version.</param>
    /// <returns>True if successfully parsed, false otherwise.</returns>
    public static bool TryParseStationEpoch(string? epochString, out int stationNumber, out int epoch)
    {
        stationNumber = 0;
        epoch = 0;

        if (string.IsNullOrWhiteSpace(epochString))
        {
            return false;
        }

        var match = StationEpochRegex().Match(epochString.Trim());
        if (!match.Success)
        {
            return false;
        }

        // TryParse fails on digit runs too large for an int, so an overlong token is rejected
        // instead of throwing.
        if (int.TryParse(match.Groups["station"].ValueSpan, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var station) &&
            int.TryParse(match.Groups["epoch"].ValueSpan, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedEpoch))
        {
            // Zero, including forms like "S0E1" or "S00E1", is rejected to match what
            // FormatStationEpoch accepts. Leading zeros such as "S01E2" still parse.
            if (station <= 0 || parsedEpoch <= 0)
            {
                return false;
            }

            stationNumber = station;
            epoch = parsedEpoch;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Formats the canonical document/voucher serial: {BranchCode}-{StationEpoch}-{00001}.
    /// </summary>
    /// <param name="branchCode">Branch code prefix (e.g. "BR1").</param>
    /// <param name="stationEpoch">Canonical epoch token (e.g. "S1E1").</param>
    /// <param name="sequenceNumber">Monotonic document sequence counter.</param>
    /// <returns>Formatted document identifier string.</returns>
    public static string FormatStationVoucherNumber(string branchCode, string stationEpoch, long sequenceNumber)
    {
        // Blank inputs fall back to BR1 and S1E1, so this method never throws. The epoch token is
        // not validated here.
        var safeBranch = string.IsNullOrWhiteSpace(branchCode) ? "BR1" : branchCode.Trim().ToUpperInvariant();
        var safeEpoch = string.IsNullOrWhiteSpace(stationEpoch) ? "S1E1" : stationEpoch.Trim().ToUpperInvariant();
        // Sequences below 1 become 1. D5 pads to at least five digits without truncating, so 7
        // gives "00007" and 123456 stays "123456".
        var safeSeq = Math.Max(1L, sequenceNumber);

        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{safeBranch}-{safeEpoch}-{safeSeq:D5}");
    }

    /// <summary>
    /// Evaluates version compatibility and mandatory patch requirement under Spare-Tire protocol.
    /// </summary>
    /// <param name="currentVersionString">Running binary version (e.g. "1.2.3.4").</param>
    /// <param name="latestVersionString">Authorized release manifest version.</param>
    /// <param name="minCompatibleVersionString">Minimum operational binary version.</param>
    /// <param name="isMandatoryFlag">Emergency mandatory override flag.</param>
    /// <returns>Evaluated version compatibility outcome.</returns>
    public static VersionCompatibilityOutcome EvaluateVersionCompatibility(
        string? currentVersionString,
        string? latestVersionString,
        string? minCompatibleVersionString,
        bool isMandatoryFlag = false)
    {
        if (!Version.TryParse(NormalizeVersionString(currentVersionString), out var currentVersion))
        {
            // An unparseable running version is always treated as legacy, whatever the other
            // inputs are.
            return VersionCompatibilityOutcome.IncompatibleLegacy;
        }

        if (!Version.TryParse(NormalizeVersionString(minCompatibleVersionString), out var minVersion))
        {
            // If the minimum or latest version cannot be parsed, it falls back to the current
            // version, which turns off that particular check.
            minVersion = currentVersion;
        }

        if (!Version.TryParse(NormalizeVersionString(latestVersionString), out var latestVersion))
        {
            latestVersion = currentVersion;
        }

        // 1. Below minCompatibleVersion => Mandatory Update Required
        if (currentVersion < minVersion)
        {
            return VersionCompatibilityOutcome.MandatoryUpdateRequired;
        }

        // 2. Below latestVersion => Optional or Mandatory depending on IsMandatory flag
        if (currentVersion < latestVersion)
        {
            // The mandatory flag only matters when a newer release exists, so a client that is
            // already current is never forced to update.
            return isMandatoryFlag ? VersionCompatibilityOutcome.MandatoryUpdateRequired : VersionCompatibilityOutcome.OptionalUpdateAvailable;
        }

        // 3. Equal or above both minCompatibleVersion and latestVersion => Up To Date
        return VersionCompatibilityOutcome.UpToDate;
    }

    /// <summary>
    /// Calculates SHA256 checksum of a byte payload and returns lower-case hexadecimal string.
    /// </summary>
    /// <param name="bytes">Binary payload bytes.</param>
    /// <returns>Lower-case hex SHA256 string.</returns>
    public static string CalculateSha256Checksum(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Calculates SHA256 checksum of text content (UTF8) and returns lower-case hexadecimal string.
    /// </summary>
    /// <param name="text">Text content.</param>
    /// <returns>Lower-case hex SHA256 string.</returns>
    public static string CalculateSha256Checksum(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return CalculateSha256Checksum(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Securely compares two SHA256 hex checksums using fixed-time constant comparison.
    /// </summary>
    /// <param name="bytes">Binary payload bytes.</param>
    /// <param name="expectedChecksum">Expected checksum string.</param>
    /// <returns>True if checksum matches, false otherwise.</returns>
    public static bool VerifySha256Checksum(byte[]? bytes, string? expectedChecksum)
    {
        if (bytes is null || string.IsNullOrWhiteSpace(expectedChecksum))
        {
            return false;
        }

        var computed = CalculateSha256Checksum(bytes);

        // Comparing lower-case forms makes upper-case hex from a manifest match too. The trim
        // allows for stray whitespace around the stored value.
        var computedBytes = Encoding.UTF8.GetBytes(computed.ToLowerInvariant());
        var expectedBytes = Encoding.UTF8.GetBytes(expectedChecksum.Trim().ToLowerInvariant());

        // FixedTimeEquals returns false on a length mismatch anyway; this check just skips the
        // call.
        if (computedBytes.Length != expectedBytes.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(computedBytes, expectedBytes);
    }

    /// <summary>
    /// Securely compares two SHA256 hex checksums from text payloads (UTF8).
    /// </summary>
    /// <param name="text">Text content.</param>
    /// <param name="expectedChecksum">Expected checksum string.</param>
    /// <returns>True if checksum matches, false otherwise.</returns>
    public static bool VerifySha256Checksum(string? text, string? expectedChecksum)
    {
        if (text is null || string.IsNullOrWhiteSpace(expectedChecksum))
        {
            return false;
        }

        return VerifySha256Checksum(Encoding.UTF8.GetBytes(text), expectedChecksum);
    }

    /// <summary>
    /// Validates if a new station can be enrolled based on current active station count versus license cap.
    /// </summary>
    /// <param name="currentActiveStations">Count of currently approved and non-deactivated stations.</param>
    /// <param name="maxAllowedStations">Authorized station cap from platform license.</param>
    /// <returns>True if station can be enrolled, false otherwise.</returns>
    public static bool CanEnrollStation(long currentActiveStations, long maxAllowedStations)
    {
        // A cap of zero or below always refuses enrollment.
        return currentActiveStations < maxAllowedStations;
    }

    private static string NormalizeVersionString(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "1.0.0.0";
        }

        // Split pre-release markers like '-beta.1' or build suffix '+build123'
        var preSplit = version.Trim().Split(['-', '+'])[0];
        var segments = preSplit.Split('.');

        return segments.Length switch
        {
            1 => $"{segments[0]}.0.0.0",
            2 => $"{segments[0]}.{segments[1]}.0.0",
            3 => $"{segments[0]}.{segments[1]}.{segments[2]}.0",
            _ => string.Join('.', segments[0], segments[1], segments[2], segments[3])
        };
    }
}
