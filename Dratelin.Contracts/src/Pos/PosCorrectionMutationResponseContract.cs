/*
 * Immutable response that pairs a correction with its sale, a replay flag and an operation id.
 */
using Dratelin.Contracts.Pos;

namespace Dratelin.Contracts.Pos;

public sealed record PosCorrectionMutationResponseContract(
    PosCorrectionContract Correction,
    PosSaleDetailContract Sale,
    bool IsReplay,
    Guid OperationId
);
