/*
 * Sealed positional record describing one warranty period tied to a repair order through
 * RepairOrderId.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record RepairWarrantyCoverageContract(
    Guid Id,
    Guid RepairOrderId,
    int WarrantyDays,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset EndsAtUtc,
    string CoverageTermsAr,
    bool IsActive);
