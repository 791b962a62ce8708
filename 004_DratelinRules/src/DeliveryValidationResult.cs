namespace Dratelin.Rules;

/// <summary>
/// Immutable outcome of a hand-back check; amounts ending in Minor are whole minor currency units
/// held as long.
/// </summary>
public sealed record DeliveryValidationResult(
    bool IsAllowed,
    bool IsForbidden,
    RepairCustodyStatus ResolvedExitCustody,
    long BalanceDueMinor,
    long UnsettledCreditMinor,
    bool DeliveredWithBalanceDueApproved,
    bool DeliveredViaAlternativeProof,
    bool ActivatesWarrantyIfConfigured,
    bool PurgesStoredPasscode,
    string ErrorCode,
    string ErrorMessageAr
);
