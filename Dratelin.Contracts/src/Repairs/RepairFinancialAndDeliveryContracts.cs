namespace Dratelin.Contracts.Repairs;

/// <summary>
/// Positional record, so instances compare by value and expose init-only properties; only
/// ExpectedVersion and ExternalVendorEmployeeId must be supplied, and omitted callers get
/// SourceChannel "WEB" and online execution.
/// </summary>
public sealed record MoveRepairCustodyExternalRequest(long ExpectedVersion, Guid ExternalVendorEmployeeId, DateTimeOffset? ExpectedReturnAtUtc = null, string? ConditionNotesAr = null, bool IsOfflineExecution = false, string SourceChannel = "WEB");

/// <summary>
/// Nothing here ties DiscrepancyNotesAr to HasDiscrepancy; either may be set without the other.
/// </summary>
public sealed record ReturnRepairCustodyToBranchRequest(long ExpectedVersion, string? ConditionNotesAr = null, bool HasDiscrepancy = false, string? DiscrepancyNotesAr = null, bool IsOfflineExecution = false, string SourceChannel = "WEB");

/// <summary>
/// HasOriginalReceipt defaults to true, unlike the other flags, so omitting it asserts a receipt is
/// present.
/// </summary>
public sealed record DeliverRepairOrderRequest(long ExpectedVersion, string? RequestedExitCustodyCode = null, bool HasOriginalReceipt = true, string? DueBalanceApprovalReasonAr = null, string? RecipientName = null, string? VerificationMethod = null, string? VerificationReference = null, string? DeliveryNotesAr = null, bool IsOfflineExecution = false, string SourceChannel = "WEB");

/// <summary>
/// ActivatedWarranty is nullable independently of WarrantyActivated; the record itself enforces no
/// consistency between them.
/// </summary>
public sealed record DeliverRepairOrderResponseContract(RepairOrderDetailContract Order, bool StoredPasscodePurged, bool WarrantyActivated, RepairWarrantyCoverageContract? ActivatedWarranty, IReadOnlyList<TriggeredDocumentReferenceContract> DocumentTriggers);
