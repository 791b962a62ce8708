/*
 * Declares sealed positional records that carry data only: a configuration version summary, a
 * request to create an order and a request to assign a worker to an order; being records, two
 * instances with equal values compare as equal.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Organization;

// File-scoped contracts for configuration-version visibility and node-version order operations.
public sealed record ConfigurationVersionSummaryResponse(
    Guid VersionId,
    string ScopeLevel,
    Guid? BranchId,
    int VersionNumber,
    bool IsCurrentPublished,
    string ActivityMode,
    string TemplateMode,
    IReadOnlyList<string> MandatoryIntakeFields,
    IReadOnlyList<string> AllowedWorkflowStatuses,
    string ChangeReasonAr,
    Guid? PreviousVersionId,
    Guid PublishedByUserId,
    DateTimeOffset PublishedAtUtc);

/// <summary>
/// The last parameter defaults to null, so callers may leave it out.
/// </summary>
public sealed record CreateVersionedOrderRequest(
    Guid OperationId,
    Guid BranchId,
    Guid? DepartmentId,
    string CustomerName,
    string CustomerPhone,
    string ProblemDescription,
    string DeviceSerial,
    string WorkflowStatusCode,
    Guid? AssignedEmployeeId,
    long QuotedPriceMinor,
    Guid? OfflineStationConfigVersionId = null);

/// <summary>
/// All three parameters are required and have no defaults.
/// </summary>
public sealed record AssignOrderWorkerRequest(
    Guid OperationId,
    long ExpectedVersion,
    Guid EmployeeId);
