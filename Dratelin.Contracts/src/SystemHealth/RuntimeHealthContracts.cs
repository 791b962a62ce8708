namespace Dratelin.Contracts.SystemHealth;

/// <summary>Liveness response — process is up, no dependency check.</summary>
public sealed record SystemLivenessContract(
    string Status,
    string Service,
    DateTimeOffset CheckedAtUtc);

/// <summary>
/// Readiness response — envelope for the desktop pre-login gate.
/// <para><b>Desktop consumers must not treat "HTTP 200" as "ready".</b> The gate keys off
/// <see cref="IsReady"/>; <see cref="ReasonCode"/> is a stable machine token and
/// <see cref="MessageAr"/> is the operator-facing Arabic text.</para>
/// </summary>
public sealed record SystemReadinessContract(
    bool IsReady,
    string Status,
    string ReasonCode,
    string MessageAr,
    DateTimeOffset CheckedAtUtc);
