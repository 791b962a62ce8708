/*
 * Immutable response describing one technician's share of a source entity's amount: percentage,
 * allocated and total amounts in long minor units, an optional rule, a status string and an
 * optional approval time.
 */
using System;

namespace Dratelin.Contracts.Hr;

public sealed record WorkShareResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string SourceEntityType,
    Guid SourceEntityId,
    string SourceReferenceNumber,
    Guid TechnicianId,
    decimal SharePercentage,
    long AllocatedAmountMinor,
    long TotalTaskAmountMinor,
    Guid? RuleId,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ApprovedAtUtc);
