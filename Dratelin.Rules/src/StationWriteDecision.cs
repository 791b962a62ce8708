namespace Dratelin.Rules;

/// <summary>
/// Reason why station write operations are temporarily locked.
/// </summary>
public enum StationWriteLockReason
{
    /// <summary>
    /// No lock is active.
    /// </summary>
    None,

    /// <summary>
    /// Subscription period has ended.
    /// </summary>
    SubscriptionExpired,

    /// <summary>
    /// Station grant has expired.
    /// </summary>
    StationGrantExpired,

    /// <summary>
    /// Worker grant has expired.
    /// </summary>
    WorkerGrantExpired,

    /// <summary>
    /// Offline window has expired.
    /// </summary>
    OfflineWindowExpired,

    /// <summary>
    /// Time chain integrity check failed.
    /// </summary>
    TamperedTimeChain,

    /// <summary>
    /// System clock rollback detected.
    /// </summary>
    UntrustedClockRollback,

    /// <summary>
    /// Security grant has been revoked.
    /// </summary>
    RevokedSecurityGrant
}

/// <summary>
/// Immutable snapshot of station lease policy including expiration dates and revocation.
/// </summary>
/// <param name="SubscriptionEndsAtUtc">Subscription expiration date in UTC.</param>
/// <param name="LastOnlineValidationUtc">Last time station was validated online (UTC).</param>
/// <param name="AllowedOfflineWindow">Maximum offline working window duration.</param>
/// <param name="StationGrantExpiresAtUtc">Station-specific grant expiration (UTC).</param>
/// <param name="WorkerGrantExpiresAtUtc">Worker grant expiration (UTC).</param>
/// <param name="KnownRevocationAtUtc">Known revocation timestamp (UTC) if grant was revoked, null otherwise.</param>
public sealed record StationLeasePolicySnapshot(
    DateTimeOffset SubscriptionEndsAtUtc,
    DateTimeOffset LastOnlineValidationUtc,
    TimeSpan AllowedOfflineWindow,
    DateTimeOffset StationGrantExpiresAtUtc,
    DateTimeOffset WorkerGrantExpiresAtUtc,
    DateTimeOffset? KnownRevocationAtUtc = null);

/// <summary>
/// Represents the decision of whether a station can execute new write operations.
/// Local queue operations and sync preservation are always maintained regardless of lock state.
/// </summary>
/// <param name="CanExecuteNewWrites">Whether new write operations are allowed.</param>
/// <param name="PreservesPendingLocalQueue">Always true; local queue is never blocked.</param>
/// <param name="LockReason">Reason for write lock if <paramref name="CanExecuteNewWrites"/> is false.</param>
/// <param name="EffectiveCutoffUtc">The computed minimum of all grant and subscription expirations.</param>
/// <param name="EvaluatedAtUtc">Trusted UTC timestamp at which this decision was last calculated.</param>
/// <param name="UserMessageAr">Arabic-language diagnostic message explaining the decision; never suggests queue deletion.</param>
public sealed record StationWriteDecision(
    bool CanExecuteNewWrites,
    bool PreservesPendingLocalQueue,
    StationWriteLockReason LockReason,
    DateTimeOffset EffectiveCutoffUtc,
    DateTimeOffset EvaluatedAtUtc,
    string UserMessageAr);
