/*
 * Record pairing a stock reservation with a replay flag and operation id.
 */
using System.ComponentModel.DataAnnotations;

namespace Dratelin.Contracts.Inventory;

public sealed record StockReservationMutationResponseContract(
    StockReservationContract Reservation,
    bool IsReplay,
    Guid OperationId);
