using System;

namespace Dratelin.Contracts.Stations
{
    /// <summary>
    /// Represents the result of validating a station lease, including operational status and an optionally issued new lease.
    /// </summary>
    /// <param name="IsValid">Indicates whether the station lease is currently valid.</param>
    /// <param name="OperationalStatus">The current operational status of the station.</param>
    /// <param name="LockReasonAr">The Arabic explanation for why the station is locked, if applicable.</param>
    /// <param name="ServerUtcNow">The server time used for validation.</param>
    /// <param name="WritingCutoffUtc">The writing cutoff boundary in UTC.</param>
    /// <param name="NewLeaseIssued">Indicates whether a new lease was issued as part of validation.</param>
    /// <param name="NewLease">The newly issued lease, if one was issued.</param>
    public sealed record ValidateStationLeaseResultContract(
        bool IsValid,
        string OperationalStatus,
        string LockReasonAr,
        DateTimeOffset ServerUtcNow,
        DateTimeOffset WritingCutoffUtc,
        bool NewLeaseIssued,
        StationLeaseContract NewLease);

    /// <summary>
    /// Represents a station writing reservation.
    /// </summary>
    /// <param name="Id">The unique reservation identifier.</param>
    /// <param name="TenantId">The tenant identifier associated with the reservation.</param>
    /// <param name="BranchId">The branch identifier associated with the reservation.</param>
    /// <param name="StationId">The station identifier reserved for writing.</param>
    /// <param name="ReservedAtUtc">The time when the reservation was created, in UTC.</param>
    /// <param name="ReservedUntilUtc">The time when the reservation expires, in UTC.</param>
    /// <param name="IsReleased">Indicates whether the reservation has been released.</param>
    /// <param name="ReleaseReason">The reason supplied when the reservation was released.</param>
    public sealed record WritingReservationContract(
        Guid Id,
        Guid TenantId,
        Guid BranchId,
        Guid StationId,
        DateTimeOffset ReservedAtUtc,
        DateTimeOffset ReservedUntilUtc,
        bool IsReleased,
        string ReleaseReason);

    /// <summary>
    /// Carries the reason for releasing an active writing reservation.
    /// </summary>
    /// <param name="Reason">The human-readable justification for releasing the reservation.</param>
    public sealed record ReleaseWritingReservationRequestContract(string Reason);

    /// <summary>
    /// Represents an audit record for a station voucher reprint.
    /// </summary>
    /// <param name="Id">The unique identifier of the reprint audit entry.</param>
    /// <param name="StationId">The station identifier associated with the reprint.</param>
    /// <param name="VoucherId">The identifier of the reprinted voucher.</param>
    /// <param name="VoucherNumber">The visible voucher number at the time of reprint.</param>
    /// <param name="ReprintedByUserId">The user who triggered the reprint.</param>
    /// <param name="ReprintedAtUtc">The time when the reprint occurred, in UTC.</param>
    /// <param name="Reason">The reason supplied for the reprint.</param>
    /// <param name="ClientHashChainIndex">The hash-chain sequence index recorded by the station.</param>
    /// <param name="ClientHash">The station-computed hash evidence for this reprint entry.</param>
    public sealed record StationReprintAuditContract(
        Guid Id,
        Guid StationId,
        Guid VoucherId,
        string VoucherNumber,
        Guid ReprintedByUserId,
        DateTimeOffset ReprintedAtUtc,
        string Reason,
        long ClientHashChainIndex,
        string ClientHash);
}
