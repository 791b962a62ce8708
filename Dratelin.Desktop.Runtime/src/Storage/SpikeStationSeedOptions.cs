/*
 * Holds the settings for seeding a synthetic local station: one tenant with a named center, two
 * branches, and currency, time zone, display name and free-disk threshold values. The factory
 * below supplies one fixed set of these values.
 */
namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// Options for a minimal synthetic local station seed.
/// No production secrets, no remote tenant probing defaults.
/// </summary>
public sealed record SpikeStationSeedOptions(
    Guid TenantId,
    string CenterName,
    Guid PrimaryBranchId,
    string PrimaryBranchCode,
    string PrimaryBranchName,
    Guid SecondaryBranchId,
    string SecondaryBranchCode,
    string SecondaryBranchName,
    string CurrencyCode = "EGP",
    int MinorUnitScale = 2,
    string TimeZoneId = "Africa/Cairo",
    string UserDisplayName = "مهندس الاستلام — محطة المكتب",
    long MinimumFreeDiskBytes = 16777216L)
{
    /// <summary>
    /// Uses fixed GUIDs, so each call yields the same identifiers. Currency, scale, time zone and
    /// MinimumFreeDiskBytes (16777216 bytes, 16 MiB) restate the constructor defaults, but
    /// UserDisplayName is set to a different string than its default.
    /// </summary>
    public static SpikeStationSeedOptions CreateDefaultSynthetic() =>
        new(
            TenantId: Guid.Parse("11111111-2222-4333-8444-555555555501"),
            CenterName: "مركز النخبة للصيانة المتقدمة (بيانات تجربة محلية)",
            PrimaryBranchId: Guid.Parse("11111111-2222-4333-8444-555555555601"),
            PrimaryBranchCode: "BR1",
            PrimaryBranchName: "فرع مدينة نصر",
            SecondaryBranchId: Guid.Parse("11111111-2222-4333-8444-555555555602"),
            SecondaryBranchCode: "BR2",
            SecondaryBranchName: "فرع المهندسين",
            CurrencyCode: "EGP",
            MinorUnitScale: 2,
            TimeZoneId: "Africa/Cairo",
            UserDisplayName: "محطة الاستلام — وضع التجربة المحلية",
            MinimumFreeDiskBytes: 16777216L);
}
