/*
 * Immutable request records describing a new plan version: its included quotas and feature
 * switches, a list of plan prices, and a list of add-ons that each carry their own price list.
 */
using System.Collections.Generic;

namespace Dratelin.Contracts.Billing;

public sealed record CreatePlanVersionRequest(
    int IncludedBranches,
    int IncludedMemberSeats,
    int IncludedStations,
    long IncludedStorageBytes,
    bool SupportsRepairs,
    bool SupportsSales,
    bool SupportsInventory,
    bool SupportsShifts,
    bool SupportsApprovals,
    bool SupportsDepartments,
    bool SupportsCustomRoles,
    IReadOnlyList<CreatePlanPriceRequest> Prices,
    IReadOnlyList<CreatePlanAddonRequest> Addons
);

/// <summary>
/// PriceMinor is a whole number of minor currency units; CountryCode falls back to "EG" when the
/// caller omits it.
/// </summary>
public sealed record CreatePlanPriceRequest(
    string BillingCycle,
    string CurrencyCode,
    int MinorUnitScale,
    long PriceMinor,
    decimal SimpleTaxPercent,
    string CountryCode = "EG"
);

public sealed record CreatePlanAddonRequest(
    string AddonCode,
    string DisplayNameAr,
    string ResourceKind,
    int QuantityPerUnit,
    int MaxAllowedUnits,
    IReadOnlyList<CreatePlanAddonPriceRequest> Prices
);

/// <summary>
/// Unlike plan prices, add-on prices carry no scale or tax field; CountryCode likewise defaults to
/// "EG".
/// </summary>
public sealed record CreatePlanAddonPriceRequest(
    string BillingCycle,
    string CurrencyCode,
    long PriceMinor,
    string CountryCode = "EG"
);
