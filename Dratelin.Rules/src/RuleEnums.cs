namespace Dratelin.Rules;

/// <summary>
/// Lease state as the rules evaluate it. The station runtime and host name the same five states
/// with their own words; each of those is an alias of the rules' value so both vocabularies can be
/// handed back and forth. The rules' names come first because <c>ToString()</c> of a state goes
/// into the signed lease payload.
/// </summary>
public enum LeaseOperationalStatus
{
    WritingAllowed,
    ReadEligibleOnly,
    ExpiredLocked,
    SecurityRevokedLocked,
    TimeUntrustedLocked,
    Active = WritingAllowed,
    ReadOnlyGrace = ReadEligibleOnly,
    Locked = ExpiredLocked,
    Revoked = SecurityRevokedLocked,
    ClockUntrusted = TimeUntrustedLocked,
}

/// <summary>Outcome of a trusted-time chain check; the runtime calls the success value <c>Accepted</c>.</summary>
public enum TrustedTimeStatus
{
    Trusted,
    ClockRollbackDetected,
    TamperedChainDetected,
    Accepted = Trusted,
}

/// <summary>Where a sale price floor comes from; the runtime's <c>ItemFloor</c> is a fixed floor in minor units.</summary>
public enum FloorSourceKind
{
    None,
    FixedMinor,
    MarginPercentOverCost,
    NoFloor = None,
    ItemFloor = FixedMinor,
}

/// <summary>Integer values are hashed into the POS cart fingerprint, so they are fixed.</summary>
public enum QuoteDiscountKind { None = 0, FixedAmount = 1, Percentage = 2 }

/// <summary>Integer values are hashed into the POS cart fingerprint, so they are fixed.</summary>
public enum PosLineKind { CatalogVariant = 0, Service = 1 }

/// <summary>Names are parsed from CSV headers with <c>Enum.TryParse</c>.</summary>
public enum CsvCanonicalColumnKind
{
    Sku, Name, VariantTitle, Category, Brand, TrackingMode, Barcode, SerialNumber, SalePrice, PriceFloor,
    UnitCost, ReorderPoint, OpeningQuantity, CustomerCode, CustomerName, CustomerPhone, CustomerSecondaryPhone,
    CustomerNotes, SupplierCode, SupplierName, SupplierPhone, SupplierTaxNumber, SupplierOpeningPayable,
    SupplierPaymentTermsDays, SupplierNotes,
}

public enum CsvImportTargetKindRule { Items, Customers, Suppliers }

/// <summary>Stored by the station as text, so the names are the stored values.</summary>
public enum SyncOutcome { Accepted, DependencyPending, NeedsReview, Rejected, BlockedByParentReview }

/// <summary><c>Created</c> is stored by the station as text.</summary>
public enum RepairLifecycleState { Created, DeliveredRepaired }

/// <summary><c>Received</c> is 0: a status that fails to parse falls back to it.</summary>
public enum RepairWorkStatus
{
    Received, Inspecting, WaitingCustomerApproval, WaitingParts, InRepair, ReadyForPickup, Unrepairable,
    QuoteRejected, Cancelled,
}

/// <summary><c>InBranch</c> is 0: a status that fails to parse falls back to it.</summary>
public enum RepairCustodyStatus
{
    InBranch, WithExternalVendor, DeliveredRepaired, ReturnedUnrepaired, InTransitBetweenBranches,
}

public enum RepairTerminalState { DeliveredRepaired, ReturnedUnrepaired }

public enum RepairWarrantyEligibilityStatus
{
    NotApplicable, EligibleWithinWindow, ExpiredWindow, OriginUnrepairedNoWarranty, ExceptionApproved, Rejected,
}

public enum QuoteApprovalDecision { Pending, Approved, Rejected }

public enum WarrantyClaimEligibility
{
    EligibleWithinWindow, ExpiredWindow, OriginUnrepairedNoWarranty, ExcludedByDamageOrMisuse,
    DifferentDefectRequiresReview,
}

public enum WarrantyCostLiabilityAllocation { CustomerPaid, CenterExpenseAbsorbed, FreeUnderWarranty }

/// <summary><c>Cash</c> is 0, the fallback of the code mappings.</summary>
public enum CollectionPaymentMethod { Cash = 0, ExternalCard, ExternalTransferOrWallet, CustomerReceivable }

public enum CashMovementDirection { Inbound, Outbound }

public enum CashMovementSettlementStatus
{
    /// <summary>Named nowhere: the daily metrics count every other movement as confirmed.</summary>
    Confirmed,
    PendingLocal,
    ConflictReview,
}

public enum PosReturnUnitCondition { Sellable, DefectiveQuarantine }

public enum PosCorrectionKind { FullVoidReversal, AuditNoteAmendment }

public enum PosSaleLifecycleStatus { Confirmed, PartiallyReturned, Returned, VoidedByCorrection }

public enum PurchaseSettlementMode { CashImmediately, CreditPayable, PartialSettlement }

public enum SupplierReturnResolutionMode { ReducePayableFirstThenCashRefund, CashRefund, SupplierCreditMemo }

public enum CommissionTargetKind { Employee, DepartmentGroup, TenantDefault }

public enum CommissionCalculationMethod { FixedAmount, PercentageOfNetLabor, PercentageOfNetSale }

public enum CommissionRuleStatus
{
    /// <summary>Named nowhere: only approved rules apply, so a rule can be other than approved.</summary>
    Draft,
    Approved,
}

public enum CommissionAccrualStatus
{
    /// <summary>Named nowhere: an accrual not yet approved for payout cannot be paid.</summary>
    Pending,
    ApprovedForPayout,
    Paid,
    AdjustedOrVoided,
}

public enum SettlementStage { Initial, Partial, Full, RefundAdjustment }

/// <summary>No member is named by the code; the validation takes the type as it is.</summary>
public enum AttendanceEventType { }

public enum AttendanceEventStatus
{
    /// <summary>Named nowhere: any recorded event other than a rejected one can be corrected.</summary>
    Recorded,
    Rejected,
}

public enum AdvanceStatus
{
    /// <summary>Named nowhere: only approved advances can be adjusted, so an advance can be other than approved.</summary>
    Requested,
    Approved,
}

public enum FeatureEntitlementOutcome { Allowed, PlanFeatureNotIncluded, BranchFeatureDisabled, PermissionDenied }

public enum CouponEligibilityOutcome
{
    Eligible, NotFoundOrInactive, NotStarted, Expired, QuotaExhausted, CurrencyMismatch, BillingCycleMismatch,
}

public enum PaymentMatchOutcome { MatchedSuccess, MatchedPending, TransactionFailed, CurrencyMismatch, AmountMismatch }

public enum SettlementActionOutcome
{
    ActivateSubscription, RenewSubscription, UpgradeSubscription, OverpaymentReview, DuplicateTransactionIgnored,
}

public enum RefundEligibilityOutcome { Eligible, ZeroOrNegativeAmount, AlreadyFullyRefunded, ExceedsSettledBalance }

public enum ExportEligibilityOutcome
{
    Allowed, ForbiddenSecuritySuspended, ForbiddenPostExpiryGracePeriodElapsed, ForbiddenCommercialExpiredRequiresOwner,
    ForbiddenMissingPermission,
}

public enum VersionCompatibilityOutcome { UpToDate, OptionalUpdateAvailable, MandatoryUpdateRequired, IncompatibleLegacy }

/// <summary>No member is named by the code; features are looked up in the enabled set as given.</summary>
public enum ExpansionFeatureCode { }
