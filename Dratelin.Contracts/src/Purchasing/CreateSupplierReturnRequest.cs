/*
 * Input for creating a supplier return; only OperationId and ResolutionModeCode are required, and
 * omitted Lines stay null rather than empty.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record CreateSupplierReturnRequest(
    Guid OperationId,
    string ResolutionModeCode,
    string? RefundPaymentMethodCode = null,
    Guid? CashBoxId = null,
    string? ExternalReference = null,
    string ReasonAr = "",
    IReadOnlyList<SupplierReturnLineInputRequest>? Lines = null);
