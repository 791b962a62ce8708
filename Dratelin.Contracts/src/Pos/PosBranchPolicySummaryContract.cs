/*
 * Immutable record summarizing a branch's POS feature switches, price-override approval rules,
 * print tax percent and nullable active cash box details.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosBranchPolicySummaryContract(
    bool SalesEnabled,
    bool InventoryEnabled,
    bool ShiftsEnabled,
    bool ApprovalsEnabled,
    bool RequireSeparatePriceOverrideApprover,
    long PriceOverrideApprovalThresholdMinor,
    decimal OptionalPrintTaxPercent,
    Guid? ActiveCashBoxId,
    string? ActiveCashBoxNameAr,
    long? ExpectedPhysicalCashMinor);
