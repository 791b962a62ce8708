/*
 * Purchasing request and reply records: one request to create a supplier return, and four mutation
 * responses that each pair a result with an IsReplay flag and a non-nullable OperationId.
 */
namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// Only ResolutionModeCode is required. Lines defaults to null rather than an empty list, so
/// consumers must handle a null Lines.
/// </summary>
public sealed record CreateSupplierReturnApiRequest(
    string ResolutionModeCode,
    string RefundPaymentMethodCode = null,
    Guid? CashBoxId = null,
    string ExternalReference = null,
    string ReasonAr = "",
    IReadOnlyList<SupplierReturnLineInputRequest> Lines = null,
    Guid? OperationId = null);

public sealed record SupplierMutationResponseContract(SupplierSummaryContract Supplier, bool IsReplay, Guid OperationId);
public sealed record PurchaseMutationResponseContract(PurchaseDetailContract Purchase, bool IsReplay, Guid OperationId);
public sealed record SupplierPaymentMutationResponseContract(SupplierPaymentContract Payment, bool IsReplay, Guid OperationId);
public sealed record SupplierReturnMutationResponseContract(SupplierReturnContract Return, bool IsReplay, Guid OperationId);
