/*
 * Records describing a tenant purge request, with nullable approval and rejection fields, and the
 * body used to decide on it.
 */
namespace Dratelin.Contracts.Platform;

public sealed record PurgeRequestSummaryDto(
    Guid Id,
    Guid TenantId,
    string CenterDisplayName,
    string Status,
    string ReasonAr,
    string RequestedByName,
    DateTimeOffset RequestedAtUtc,
    string? ApprovedByName,
    DateTimeOffset? ApprovedAtUtc,
    string? RejectionReasonAr);

/// <summary>
/// RejectionReasonAr defaults to null, so a caller can leave it out when Approve is true.
/// </summary>
public sealed record ApprovePurgeRequest(
    bool Approve,
    string? RejectionReasonAr = null);
