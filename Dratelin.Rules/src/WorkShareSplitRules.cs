/*
 * Immutable records pairing a technician with a share percentage and an allocated minor-unit
 * amount.
 */
using System;

namespace Dratelin.Rules;

public sealed record WorkShareInput(
    Guid TechnicianId,
    decimal SharePercentage
);

public sealed record WorkShareCalculationResult(
    Guid TechnicianId,
    decimal SharePercentage,
    long AllocatedAmountMinor
);
