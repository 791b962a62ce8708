using System.Globalization;

namespace Dratelin.Rules;

/// <summary>
/// CSV / spreadsheet text hygiene: neutralizes formula-trigger prefixes and strips
/// passcode-class columns from key=value export grids.
/// </summary>
public static class CsvFormulaSanitizer
{
    /// <summary>Maximum data rows per bounded CSV submission (excluding header).</summary>
    public const int MaxCsvImportRows = 5_000;

    /// <summary>
    /// Field names never emitted on export surfaces (compare case-insensitively).
    /// Includes plaintext passcodes, encrypted ciphertext envelope aliases, and internal cost columns.
    /// </summary>
    private static readonly HashSet<string> SensitiveExportFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "passcode",
        "plaintextPasscode",
        "devicePasscode",
        "devicePasscodeEncrypted",
        "devicePasscodeCiphertext",
        "encryptedPasscode",
        "passcodeCiphertext",
        "partsCostMinor",
        "partsCostSnapshotMinor",
        "totalIssuedPartsCostMinor",
        "unitCost",
        "purchaseCostMinor",
        "internalUnitCostMinor",
        "internalTechnicianNotes",
        "internalTechnicianNotesAr",
        "password",
        "passwordHash",
        "secret",
        "accessKey",
        "secretKey",
        "token",
        "csrfToken",
    };

    /// <summary>
    /// Prefix formula-trigger characters with <c>'</c> (OWASP CSV injection mitigation).
    /// </summary>
    public static string SanitizeTextCell(string? rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
        {
            return string.Empty;
        }

        // Embedded CR/LF bleed into adjacent cells when writers fail to quote.
        var collapsed = rawValue
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ')
            .Replace('\n', ' ');

        // A trigger is detected either on the very first character or on the first character after
        // leading spaces, so " =SUM(..)" is also prefixed.
        var first = collapsed[0];
        var afterLeadingSpaces = collapsed.TrimStart(' ');
        var firstAfterSpaces = afterLeadingSpaces.Length > 0 ? afterLeadingSpaces[0] : '\0';

        var needsPrefix = IsFormulaTrigger(first) || IsFormulaTrigger(firstAfterSpaces);
        // Checks the raw value, because a leading CR has already been replaced by a space in
        // collapsed.
        if (!needsPrefix && (rawValue[0] is '\t' or '\r'))
        {
            needsPrefix = true;
        }

        return needsPrefix ? "'" + collapsed : collapsed;
    }

    /// <summary>
    /// Builds one CSV row with invariant primitives: strings are sanitized then optionally quoted.
    /// </summary>
    public static string FormatCsvRow(IEnumerable<object?> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);

        var parts = new List<string>();
        foreach (var cell in cells)
        {
            switch (cell)
            {
                case null:
                    parts.Add(string.Empty);
                    break;
                case int i:
                    parts.Add(i.ToString(CultureInfo.InvariantCulture));
                    break;
                case long l:
                    parts.Add(l.ToString(CultureInfo.InvariantCulture));
                    break;
                case decimal d:
                    parts.Add(d.ToString(CultureInfo.InvariantCulture));
                    break;
                case double db:
                    parts.Add(db.ToString(CultureInfo.InvariantCulture));
                    break;
                case bool b:
                    parts.Add(b ? "true" : "false");
                    break;
                case DateTimeOffset dto:
                    // Timestamps are converted to UTC round-trip form, so exports do not depend on
                    // server time zone or culture.
                    parts.Add(QuoteIfNeeded(dto.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
                    break;
                default:
                    // Every other type goes through invariant text and formula sanitizing, so
                    // enums or custom objects are also neutralized.
                    var text = SanitizeTextCell(Convert.ToString(cell, CultureInfo.InvariantCulture));
                    parts.Add(QuoteIfNeeded(text));
                    break;
            }
        }

        return string.Join(',', parts);
    }

    /// <summary>True when the field must never appear on CSV / partner export surfaces.</summary>
    public static bool IsSensitiveFieldExcludedFromExport(string? fieldName) =>
        !string.IsNullOrWhiteSpace(fieldName) && SensitiveExportFieldNames.Contains(fieldName.Trim());

    /// <summary>
    /// Copies a key=value grid omitting <see cref="IsSensitiveFieldExcludedFromExport"/> keys.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ScrubKeyValueExport(IReadOnlyDictionary<string, string> rawFields)
    {
        ArgumentNullException.ThrowIfNull(rawFields);

        // Keys differing only by case collapse into one entry; the later one in enumeration order
        // wins.
        var scrubbed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in rawFields)
        {
            if (IsSensitiveFieldExcludedFromExport(kv.Key))
            {
                continue;
            }

            scrubbed[kv.Key] = SanitizeTextCell(kv.Value);
        }

        return scrubbed;
    }

    private static bool IsFormulaTrigger(char ch) =>
        ch is '=' or '+' or '-' or '@' or '\t' or '\r';

    private static string QuoteIfNeeded(string value)
    {
        if (value.Length == 0)
        {
            return string.Empty;
        }

        const char quote = '"';
        // The apostrophe is included, so any sanitized cell carrying the formula prefix is always
        // quoted.
        var needsWrap = value.IndexOfAny(new[] { ',', quote, '\n', '\r', '\'' }) >= 0;
        if (!needsWrap)
        {
            return value;
        }

        return quote + value.Replace("\"", "\"\"", StringComparison.Ordinal) + quote;
    }
}
