/*
 * Holds one locally recorded desktop operation: its target entity and base version, lease, policy
 * version, tenant, branch, station and worker scope, dependency ids, and a JSON payload with its
 * hash.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Desktop;

/// <summary>
/// Record equality compares Dependencies by list reference, not by the ids the list contains.
/// </summary>
public sealed record DesktopLocalOperationContract(
    Guid OperationId,
    string Type,
    Guid EntityId,
    long BaseVersion,
    Guid LeaseId,
    long PolicyVersion,
    DateTimeOffset OccurredAtUtc,
    Guid TenantId,
    Guid BranchId,
    Guid StationId,
    Guid WorkerId,
    IReadOnlyList<Guid> Dependencies,
    string PayloadJson,
    string PayloadHash,
    string Status,
    string? VoucherNumber,
    string? SummaryAr);
