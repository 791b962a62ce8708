/*
 * Defines a fixed catalog of printer output profiles, each giving its content type, file
 * extension, dot geometry and DPI. TryNormalizeProfile maps loosely written profile names onto the
 * five canonical codes. GetSpec and GetCompatibleFallbacks use that normalization and default to
 * the 80 mm thermal profile when a name is missing or unknown. Fallback lists come in a fixed
 * preference order per profile and can be narrowed to the profiles a caller reports as available.
 */
namespace Dratelin.Rules;

/// <param name="DotsWidth">عرض منطقة الطباعة الصافي في النقاط (ليبل/حراري).</param>
/// <param name="DotsHeight">ارتفاع منطقة الطباعة الصافي في النقاط (الليبل فقط).</param>
public sealed record PrinterProfileSpec(
    string Code,
    string DisplayNameAr,
    string ContentType,
    string FileExtension,
    int? DotsWidth,
    int? DotsHeight,
    int Dpi,
    bool IsThermalEscPos,
    bool IsLabel);

public static class PrinterProfileCatalog
{
    public const string Thermal58Mm = "THERMAL_58MM";
    public const string Thermal80Mm = "THERMAL_80MM";
    public const string A4 = "A4";
    public const string A5 = "A5";
    public const string Label203Dpi = "LABEL_203DPI";

    /// <summary>
    /// Keyed by canonical code; the case-insensitive comparer also accepts lowercase codes.
    /// </summary>
    private static readonly Dictionary<string, PrinterProfileSpec> Profiles = new(StringComparer.OrdinalIgnoreCase)
    {
        [Thermal58Mm] = new(Thermal58Mm, "إيصال حراري 58 مم", "application/octet-stream", ".escpos", DotsWidth: 384, DotsHeight: null, Dpi: 203, IsThermalEscPos: true, IsLabel: false),
        [Thermal80Mm] = new(Thermal80Mm, "إيصال حراري 80 مم", "application/octet-stream", ".escpos", DotsWidth: 576, DotsHeight: null, Dpi: 203, IsThermalEscPos: true, IsLabel: false),
        [A4] = new(A4, "صفحة قياسية A4", "application/pdf", ".pdf", DotsWidth: null, DotsHeight: null, Dpi: 300, IsThermalEscPos: false, IsLabel: false),
        [A5] = new(A5, "صفحة متوسطة A5", "application/pdf", ".pdf", DotsWidth: null, DotsHeight: null, Dpi: 300, IsThermalEscPos: false, IsLabel: false),
        [Label203Dpi] = new(Label203Dpi, "ملصق باركود 50×25 مم (203 نقطة/بوصة)", "application/octet-stream", ".escpos", DotsWidth: 400, DotsHeight: 200, Dpi: 203, IsThermalEscPos: true, IsLabel: true),
    };

    /// <summary>
    /// Display order differs from declaration order, listing the 80 mm thermal profile first.
    /// </summary>
    public static IReadOnlyList<PrinterProfileSpec> All { get; } =
    [
        Profiles[Thermal80Mm],
        Profiles[Thermal58Mm],
        Profiles[A4],
        Profiles[A5],
        Profiles[Label203Dpi]
    ];

    /// <summary>
    /// The out value is always a canonical code: it is set to Thermal80Mm before any test, so a
    /// false return still leaves a usable value.
    /// </summary>
    public static bool TryNormalizeProfile(string? rawProfile, out string canonicalProfile)
    {
        canonicalProfile = Thermal80Mm;
        if (string.IsNullOrWhiteSpace(rawProfile))
        {
            return false;
        }

        // Hyphens become underscores after upper-casing, so " thermal-58mm " normalizes to
        // "THERMAL_58MM", and "58mm" becomes "58MM", matching an alias.
        var normalized = rawProfile.Trim().ToUpperInvariant().Replace("-", "_", StringComparison.Ordinal);
        switch (normalized)
        {
            case "58MM":
            case "THERMAL58MM":
            case Thermal58Mm:
                canonicalProfile = Thermal58Mm;
                return true;
            case "80MM":
            case "THERMAL80MM":
            case Thermal80Mm:
                canonicalProfile = Thermal80Mm;
                return true;
            case A4:
                canonicalProfile = A4;
                return true;
            case A5:
                canonicalProfile = A5;
                return true;
            case "LABEL203DPI":
            case Label203Dpi:
            case "LABEL":
            case "BARCODELABEL203DPI":
            case "BARCODE_LABEL_203DPI":
                canonicalProfile = Label203Dpi;
                return true;
            default:
                return false;
        }
    }

    public static PrinterProfileSpec GetSpec(string? canonicalOrRawProfile)
    {
        // Null, blank or unrecognised names resolve to the 80 mm thermal spec instead of throwing.
        var canonical = TryNormalizeProfile(canonicalOrRawProfile, out var normalized) ? normalized : Thermal80Mm;
        return Profiles.TryGetValue(canonical, out var spec) ? spec : Profiles[Thermal80Mm];
    }

    /// <summary>
    /// Returns alternatives to the requested profile, never including the profile itself, in
    /// preference order; unknown requests are treated as THERMAL_80MM.
    /// </summary>
    public static IReadOnlyList<string> GetCompatibleFallbacks(string? requestedProfile, IReadOnlyCollection<string>? availableProfiles = null)
    {
        var requested = TryNormalizeProfile(requestedProfile, out var canonical) ? canonical : Thermal80Mm;
        var logicalFallback = requested switch
        {
            Thermal80Mm => new[] { Thermal58Mm, A5, A4 },
            Thermal58Mm => new[] { Thermal80Mm, A5, A4 },
            A5 => new[] { A4, Thermal80Mm, Thermal58Mm },
            A4 => new[] { A5, Thermal80Mm, Thermal58Mm },
            Label203Dpi => new[] { Thermal58Mm, Thermal80Mm, A5, A4 },
            _ => new[] { Thermal80Mm, Thermal58Mm, A4, A5 }
        };

        // With no availability information, the full logical order is returned unfiltered.
        if (availableProfiles is null || availableProfiles.Count == 0)
        {
            return logicalFallback;
        }

        // Available names pass through the same normalization, so "80mm" counts as THERMAL_80MM,
        // and unrecognised entries are dropped.
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in availableProfiles)
        {
            if (TryNormalizeProfile(candidate, out var normalized))
            {
                available.Add(normalized);
            }
        }

        // Keeps the logical order and may return an empty array; for example, "label" with
        // available ["80mm", "a4"] gives [THERMAL_80MM, A4].
        return logicalFallback.Where(available.Contains).ToArray();
    }
}
