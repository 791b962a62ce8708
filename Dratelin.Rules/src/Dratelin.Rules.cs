using System;
using System.Collections.Frozen;
using System.Numerics;

namespace Dratelin.Rules;

/// <summary>
/// Immutable record; every allocation yields a new state and never mutates this one.
/// </summary>
public sealed record StationVoucherSequenceState(
    int BranchNumber,
    int StationNumber,
    int StationEpoch,

    // First allocatable sequence for this epoch.
    long RangeStartInclusive,

    // Last allocatable sequence for this epoch. New allocation stops at this value.
    long RangeEndInclusive,

    // Highest sequence already issued under this exact branch+station+epoch.
    // Set this to RangeStartInclusive - 1 when no voucher has been issued yet.
    long LastIssuedSequence)
{
    /// <summary>
    /// Atomically is represented by returning a new state. Persist the returned state
    /// before or together with the invoice/voucher commit.
    /// </summary>
    public (string CanonicalVoucherNumber, StationVoucherSequenceState UpdatedState) AllocateNext()
    {
        // Non-positive identifiers are rejected before any sequence arithmetic, so a
        // default-initialised state cannot issue a voucher.
        if (BranchNumber <= 0 || StationNumber <= 0 || StationEpoch <= 0)
            throw new InvalidOperationException("Station voucher state must have positive branch, station, and epoch numbers.");

        // The start must be at least 1, which keeps the start - 1 sentinel at zero or above.
        if (RangeStartInclusive <= 0 || RangeEndInclusive < RangeStartInclusive)
            throw new InvalidOperationException("Invalid reserved voucher sequence range.");

        // A LastIssuedSequence below the range start, including the start - 1 sentinel, means
        // nothing has been issued yet, so allocation begins at RangeStartInclusive; e.g. range
        // 1..99999 with last 0 yields 1, and last 41 yields 42.
        var nextSequence = LastIssuedSequence < RangeStartInclusive
            ? RangeStartInclusive
            : checked(LastIssuedSequence + 1);

        // Exhaustion throws rather than wrapping, so no number in this epoch is ever issued twice;
        // moving on needs AdvanceEpochForRecovery or a new range.
        if (nextSequence > RangeEndInclusive)
            throw new InvalidOperationException("RESERVED_VOUCHER_RANGE_EXHAUSTED");

        var cvn = VoucherNumbering.FormatStationVoucher(
            BranchNumber,
            StationNumber,
            StationEpoch,
            nextSequence);

        // The current state is left untouched; if the returned state is not persisted, the next
        // call reissues the same number.
        return (cvn, this with { LastIssuedSequence = nextSequence });
    }

    /// <summary>
    /// Recovery path for device reinstall or lost local sequence state.
    /// Do NOT reset sequence to 1 in the same epoch. Increment the epoch.
    ///
    /// The new epoch uses the given range, by default 1..99999.
    /// LastIssuedSequence is set to newRangeStart - 1, so allocation in the
    /// new epoch starts at newRangeStart.
    /// </summary>
    public StationVoucherSequenceState AdvanceEpochForRecovery(
        long newRangeStart = 1,
        long newRangeEnd = 99_999)
        => new(
            BranchNumber,
            StationNumber,
            checked(StationEpoch + 1),
            newRangeStart,
            newRangeEnd,
            newRangeStart - 1);
}
