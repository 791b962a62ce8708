/*
 * Declares immutable positional records for support access grants, grant revocation, center
 * archiving and purge requests; each holds data only, compares by value and checks nothing, so a
 * null or empty string passes through unchanged.
 */
namespace Dratelin.Contracts.Platform;

// ==========================================================
// Support access grant DTOs
// ==========================================================

public sealed record SupportAccessGrantDto(
    Guid Id,
    Guid TicketId,
    Guid TenantId,
    Guid? BranchId,
    Guid GrantedToAdminUserId,
    string GrantedToAdminName,
    Guid ApprovedBySupervisorUserId,
    string ApprovedBySupervisorName,
    string AllowedScope,
    DateTimeOffset GrantedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool IsRevoked,
    bool IsActive);

/// <summary>
/// Holds only the reason text and no grant id, so the grant being revoked is not part of this
/// record.
/// </summary>
public sealed record RevokeSupportGrantRequest(
    string ReasonAr);

// ==========================================================
// Center archive DTOs
// ==========================================================

public sealed record ArchiveCenterRequest(
    string NotesAr);

/// <summary>
/// Nothing here requires RetentionWindowEndsAtUtc to fall after ArchivedAtUtc; both values are
/// stored exactly as given.
/// </summary>
public sealed record CenterArchiveSummaryDto(
    Guid Id,
    Guid TenantId,
    string CenterDisplayName,
    DateTimeOffset ArchivedAtUtc,
    DateTimeOffset RetentionWindowEndsAtUtc,
    bool HasOpenCustodyOrBalance,
    string RetentionPolicyNotesAr,
    string PerformedByAdminName);

// ==========================================================
// Retention DTOs
// ==========================================================

public sealed record RequestPurgeRequest(
    string ReasonAr);
