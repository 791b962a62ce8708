/*
 * Declares the supplier contracts for purchasing as immutable records: a per-supplier summary, a
 * list response that wraps summaries, and a request for creating a supplier.
 */
namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// All four payable amounts are nullable, while RowVersion and the counts are not.
/// </summary>
public sealed record SupplierSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid HomeBranchId,
    string SupplierCode,
    string DisplayName,
    string? RawPhone,
    string? PhoneProfileCode,
    string? TaxRegistrationNumber,
    int PaymentTermsDays,
    long? OpeningPayableMinor,
    long? OpeningPayableRemainingMinor,
    long? PurchasesPayableRemainingMinor,
    long? TotalBranchPayableMinor,
    int BranchPurchasesCount,
    string? GeneralNotes,
    bool IsArchived,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    long RowVersion);

/// <summary>
/// TotalCount is a separate field, so it need not equal Items.Count.
/// </summary>
public sealed record SupplierListResponseContract(
    IReadOnlyList<SupplierSummaryContract> Items,
    int TotalCount,
    bool CanReadPayables);

/// <summary>
/// Only OperationId and DisplayName must be given; the numbers default to zero and the strings to
/// null.
/// </summary>
public sealed record CreateSupplierRequest(
    Guid OperationId,
    string DisplayName,
    string? SupplierCode = null,
    string? RawPhone = null,
    string? PhoneProfileCode = null,
    string? TaxRegistrationNumber = null,
    int PaymentTermsDays = 0,
    long OpeningPayableMinor = 0,
    string? GeneralNotes = null);
