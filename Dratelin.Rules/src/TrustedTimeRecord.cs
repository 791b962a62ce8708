namespace Dratelin.Rules;

/// <summary>
/// One row of the trusted-time chain holding sequence position, UTC wall clock,
/// monotonic ticks, session identifier, and linked hash values.
/// </summary>
/// <param name="SequenceIndex">Position of the record in the chain.</param>
/// <param name="RecordedAtUtc">UTC wall-clock instant of the record.</param>
/// <param name="MonotonicTicks">Monotonic ticks snapshot captured with the wall clock.</param>
/// <param name="SessionId">Trust session identifier.</param>
/// <param name="PreviousHash">Hash of the prior record.</param>
/// <param name="CurrentHash">Hash of this record.</param>
public sealed record TrustedTimeRecord(
    long SequenceIndex,
    DateTimeOffset RecordedAtUtc,
    long MonotonicTicks,
    string SessionId,
    string PreviousHash,
    string CurrentHash);
