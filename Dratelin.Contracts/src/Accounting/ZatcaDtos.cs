/*
 * Immutable records carrying one tenant's ZATCA overview, with the taxpayer profile nested inside
 * it as an optional member.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Accounting;

/// <summary>
/// TaxpayerProfile, ActiveEgsUnit, ActivePhase and EnvironmentMode may be null, while Counters and
/// RecentInvoices are always present.
/// </summary>
public sealed record ZatcaOverviewDto
(
    Guid TenantId,
    string? TenantCountryCode,
    bool IsEligible,
    bool IsEnabled,
    string? ActivePhase,
    string? EnvironmentMode,
    ZatcaTaxpayerProfileDto? TaxpayerProfile,
    ZatcaEgsUnitSummaryDto? ActiveEgsUnit,
    ZatcaDashboardCountersDto Counters,
    IReadOnlyList<ZatcaInvoiceRecordSummaryDto> RecentInvoices
);

/// <summary>
/// Legal name, VAT number and city are non-nullable; the other registration and address fields are
/// optional strings.
/// </summary>
public sealed record ZatcaTaxpayerProfileDto
(
    Guid ProfileId,
    string LegalRegistrationNameAr,
    string VatRegistrationNumber,
    string? CommercialRegistrationNumber,
    string? BuildingNumber,
    string? StreetNameAr,
    string? DistrictNameAr,
    string CityNameAr,
    string? PostalCode,
    string? AdditionalNumber,
    bool AutoReportSimplifiedInvoices,
    long Version,
    DateTimeOffset UpdatedAtUtc
);
