/*
 * Immutable set of ten boolean flags saying which purchasing actions, cost views and debt views an
 * actor may use.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record PurchasingActorPermissionsContract(
    bool CanRead,
    bool CanEditSuppliers,
    bool CanCreatePurchase,
    bool CanReceivePurchase,
    bool CanReturnPurchase,
    bool CanReadCost,
    bool CanWriteCost,
    bool CanReadDebt,
    bool CanPaySupplier,
    bool CanRefund
);
