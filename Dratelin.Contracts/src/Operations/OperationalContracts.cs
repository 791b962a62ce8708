/*
 * Immutable records that carry operational alert details, runbook guidance, alert resolution
 * notes, and environment validation requests and results between callers, with no logic of their
 * own.
 */
namespace Dratelin.Contracts.Operations;

public sealed record OperationalAlertItemContract(
    Guid Id,
    string AlertCode,
    string Severity,
    string TitleAr,
    string DescriptionAr,
    Guid? TargetTenantId,
    string? TargetEntityRef,
    string TraceId,
    string SanitizedMetadataJson,
    bool IsResolved,
    DateTimeOffset TriggeredAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    string? ResolutionNotesAr);

/// <summary>
/// Record equality compares the two step lists by reference, so runbooks with identical steps held
/// in different list instances are not equal.
/// </summary>
public sealed record OperationalRunbookContract(
    string AlertCode,
    string TitleAr,
    string Severity,
    string LeadRoleAr,
    IReadOnlyList<string> ContainmentSteps,
    IReadOnlyList<string> ResolutionSteps,
    string EscalationPathAr);

public sealed record ResolveOperationalAlertRequest(
    string ResolutionNotesAr);

public sealed record ValidateEnvironmentRequest(
    bool IsProduction,
    string? ForwardedProtoHeader,
    bool IsCookieSecure);

public sealed record EnvironmentValidationResponse(
    bool IsValid,
    IReadOnlyList<string> DiscoveredIssuesAr,
    bool IsProduction,
    bool IsProxyTlsEnforced);
