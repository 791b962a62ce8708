/*
 * One allocation against a Guid-identified source, with its remaining balance afterward.
 */
using System;

namespace Dratelin.Rules;

public sealed record CustomerReceivableAllocationItem(
    Guid OriginalSourceId,
    long AllocatedAmountMinor,
    long RemainingBalanceAfterAllocationMinor
);
