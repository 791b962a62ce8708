/*
 * Carries a quantity, a resolution code and a reason for resolving a quarantine item; the supplier
 * return reference is optional.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record ResolveQuarantineItemApiRequest(
    Guid? OperationId,
    int Quantity,
    string ResolutionCode,
    string ReasonAr,
    string? SupplierReturnReference = null,
    string SourceChannel = "WEB");
