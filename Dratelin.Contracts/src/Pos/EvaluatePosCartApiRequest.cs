/*
 * Carries cart lines to evaluate; the cart discount defaults to code NONE with zero value, and tax
 * is optional.
 */
using System.Collections.Generic;

namespace Dratelin.Contracts.Pos;

public sealed record EvaluatePosCartApiRequest(
    IReadOnlyList<PosCartLineApiInput> Lines,
    string CartDiscountKindCode = "NONE",
    decimal CartDiscountInputValue = 0m,
    decimal? OptionalTaxPercent = null);
