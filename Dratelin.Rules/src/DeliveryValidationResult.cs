/*
 * Carries the outcome of a delivery check: validity, derived exit custody, balance figures and
 * follow-up requirements.
 */
namespace Dratelin.Rules;

/// <summary>
/// ErrorCode and ErrorMessageAr default to null, so callers may omit them.
/// </summary>
public sealed record DeliveryValidationResult(
    bool IsValid,
    bool IsPermissionBlocker,
    RepairCustodyStatus DerivedExitCustody,
    long BalanceDueMinor,
    long UnsettledCreditMinor,
    bool RequiresDueBalanceApproval,
    bool RequiresAlternativeProof,
    bool WillReleaseRepairedUnit,
    bool RequiresAutomaticPasscodePurge,
    string? ErrorCode = null,
    string? ErrorMessageAr = null
);
