using System.Globalization;
using System.Text.RegularExpressions;

namespace Dratelin.Rules;

/// <summary>
/// Result of parsing a station voucher number.
/// </summary>
/// <param name="BranchNumber">Branch number parsed from voucher.</param>
/// <param name="StationNumber">Station number parsed from voucher.</param>
/// <param name="StationEpoch">Station epoch number.</param>
/// <param name="Sequence">Sequence number.</param>
/// <param name="NormalizedVoucherNumber">Normalized voucher number in canonical format.</param>
public readonly record struct ParsedStationVoucher(
    int BranchNumber,
    int StationNumber,
    int StationEpoch,
    long Sequence,
    string NormalizedVoucherNumber);

/// <summary>
/// Formats and parses voucher identifiers for offline-safe local voucher creation.
/// </summary>
public static partial class VoucherNumbering
{
    /// <summary>
    /// The sequence needs at least five digits, matching the D5 padding; longer sequences are
    /// accepted as they are.
    /// </summary>
    [GeneratedRegex(
        @"^BR(?<branch>\d+)-S(?<station>\d+)E(?<epoch>\d+)-(?<seq>\d{5,})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex StationVoucherRegex();

    /// <summary>
    /// Formats a station voucher identifier using zero-padded five-digit sequence.
    /// </summary>
    /// <param name="branchNumber">Positive branch number.</param>
    /// <param name="stationNumber">Positive station number.</param>
    /// <param name="stationEpoch">Positive station epoch number.</param>
    /// <param name="sequence">Positive sequence number.</param>
    /// <returns>Formatted voucher string like "BR1-S2E3-00005".</returns>
    public static string FormatStationVoucher(
        int branchNumber,
        int stationNumber,
        int stationEpoch,
        long sequence)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(branchNumber);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stationNumber);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stationEpoch);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sequence);

        // D5 pads only; a sequence of 123456 prints in full, e.g. "BR1-S2E3-123456".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"BR{branchNumber}-S{stationNumber}E{stationEpoch}-{sequence:D5}");
    }

    /// <summary>
    /// Formats a server-reconciled document number for any voucher type on this branch.
    /// </summary>
    /// <param name="branchCode">Branch reference token.</param>
    /// <param name="documentTypeCode">Voucher type reference (e.g., "QR", "CROSS").</param>
    /// <param name="sequence">Positive sequence number.</param>
    /// <returns>Formatted document number like "BR1-QR-00005".</returns>
    public static string FormatServerDocumentNumber(
        string branchCode,
        string documentTypeCode,
        long sequence)
    {
        if (string.IsNullOrWhiteSpace(branchCode))
        {
            throw new ArgumentException("Branch code is required.", nameof(branchCode));
        }

        if (string.IsNullOrWhiteSpace(documentTypeCode))
        {
            throw new ArgumentException("Document type code is required.", nameof(documentTypeCode));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sequence);

        // Both tokens pass through the same normaliser as parsing, so numbers produced here and
        // parsed later compare alike.
        var normalizedBranch = BarcodeAndNumeralNormalizer.NormalizeBarcodeToken(branchCode);
        var normalizedType = BarcodeAndNumeralNormalizer.NormalizeBarcodeToken(documentTypeCode);

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{normalizedBranch}-{normalizedType}-{sequence:D5}");
    }

    /// <summary>
    /// Attempts to parse and normalize a station voucher identifier with case and Arabic-Indic
    /// numeral insensitivity.
    /// </summary>
    /// <param name="rawToken">Raw voucher token to parse.</param>
    /// <param name="voucher">Output parsed voucher data.</param>
    /// <returns>True if parsing succeeded; otherwise false.</returns>
    public static bool TryParseStationVoucher(string? rawToken, out ParsedStationVoucher voucher)
    {
        voucher = default;

        if (string.IsNullOrWhiteSpace(rawToken))
        {
            return false;
        }

        // Normalisation runs before matching so case and numeral variants of a valid voucher can
        // match the pattern.
        var normalized = BarcodeAndNumeralNormalizer.NormalizeBarcodeToken(rawToken);
        var match = StationVoucherRegex().Match(normalized);
        if (!match.Success)
        {
            return false;
        }

        // NumberStyles.None refuses signs and spaces; digit runs too large for int or long fail
        // TryParse, so overflow returns false rather than throwing.
        if (!int.TryParse(
                match.Groups["branch"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var branch) ||
            !int.TryParse(
                match.Groups["station"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var station) ||
            !int.TryParse(
                match.Groups["epoch"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var epoch) ||
            !long.TryParse(
                match.Groups["seq"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var sequence) ||
            branch <= 0 ||
            station <= 0 ||
            epoch <= 0 ||
            sequence <= 0)
        {
            return false;
        }

        // The normalised number is rebuilt by formatting, so extra leading zeros are dropped, e.g.
        // "BR01-S2E3-000005" becomes "BR1-S2E3-00005".
        voucher = new ParsedStationVoucher(
            branch,
            station,
            epoch,
            sequence,
            FormatStationVoucher(branch, station, epoch, sequence));

        return true;
    }
}
