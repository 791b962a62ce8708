/*
 * Immutable response for a return that carries the original sale and an optional replacement sale.
 */
using Dratelin.Contracts.Pos;

namespace Dratelin.Contracts.Pos;

/// <summary>
/// ReplacementSale is the only nullable member.
/// </summary>
public sealed record PosReturnMutationResponseContract(
    PosReturnDetailContract Return,
    PosSaleDetailContract OriginalSale,
    PosSaleDetailContract? ReplacementSale,
    bool IsReplay,
    Guid OperationId
);
