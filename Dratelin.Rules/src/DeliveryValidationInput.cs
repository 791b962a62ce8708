/*
 * Holds every fact a delivery check reads, as one value: repair and custody state, money totals,
 * part and receipt flags, branch and offline settings, actor permissions and recipient
 * verification text.
 */
namespace Dratelin.Rules;

/// <summary>
/// As a positional record, two inputs are equal only when every field matches.
/// </summary>
public sealed record DeliveryValidationInput(
    RepairWorkStatus CurrentWorkStatus,
    RepairCustodyStatus CurrentCustodyStatus,
    bool IsClosedLocked,
    RepairCustodyStatus? RequestedExitCustody,
    
    long FinalPayableMinor,
    long NetConfirmedPaidMinor,
    long PendingLocalAmountMinor,
    bool HasUnreturnedIssuedParts,
    bool HasOriginalReceipt,
    
    bool IsOfflineExecution,
    bool BranchAllowsDeliveryWithBalanceDue,
    
    bool ActorHasDeliverPermission,
    bool ActorHasDeliverWithDuePermission,
    bool ActorHasDeliverWithProofPermission,
    
    string? DueBalanceApprovalReasonAr,
    string? RecipientName,
    string? VerificationMethod,
    string? VerificationReference
);
