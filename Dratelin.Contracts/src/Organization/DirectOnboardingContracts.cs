/*
 * Positional records carrying the data for setting a member's station PIN, changing a membership's
 * status, onboarding staff directly and regenerating staff passcodes; every request record carries
 * an OperationId Guid.
 */
using System;

namespace Dratelin.Contracts.Organization;

public sealed record SetMemberStationPinRequest(
    Guid OperationId,
    string Pin,
    string? CurrentPassword = null);

public sealed record SetMemberStationPinResponse(
    Guid MembershipId,
    bool HasStationPin,
    DateTimeOffset? StationPinUpdatedAtUtc,
    long NewPolicyVersion);

public sealed record ChangeMembershipStatusRequest(
    Guid OperationId,
    long ExpectedVersion,
    string ReasonAr);

/// <summary>
/// BranchId and OptionalStationPin default to null, so callers may leave them out when building the
/// request.
/// </summary>
public sealed record IssueDirectStaffOnboardingRequest(
    Guid OperationId,
    string FullName,
    string PhoneNumber,
    string CountryCode,
    string RoleCode,
    Guid? BranchId = null,
    string? OptionalStationPin = null);

public sealed record RegenerateStaffPasscodeRequest(
    Guid OperationId,
    string? OptionalStationPin = null);
