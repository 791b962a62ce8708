/*
 * Immutable summary of one eligible supervisor, including whether they have a station PIN.
 */
namespace Dratelin.Contracts.Identity;

public sealed record EligibleSupervisorSummaryContract(
    Guid UserId,
    string DisplayName,
    string RoleSummaryAr,
    bool HasStationPin);
