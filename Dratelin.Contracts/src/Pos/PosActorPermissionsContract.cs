/*
 * Holds one boolean per point-of-sale action, from reading and selling to cash handling, debt
 * creation and printing, compared by value.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosActorPermissionsContract(
    bool CanRead,
    bool CanSell,
    bool CanDiscount,
    bool CanOverridePriceFloor,
    bool CanReturn,
    bool CanCorrect,
    bool CanReceiveCash,
    bool CanRefundCash,
    bool CanAdjustCash,
    bool CanCreateDebt,
    bool CanReadCustomers,
    bool CanCreateCustomer,
    bool CanReadCost,
    bool CanPrint,
    bool CanReprint);
