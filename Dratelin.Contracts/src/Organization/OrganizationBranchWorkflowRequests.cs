/*
 * Immutable request records for creating, updating and archiving a branch, each tagged with an
 * operation id; update and archive also carry an expected version.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// Omitted flags default to inventory on and shifts, approvals and departments off.
/// </summary>
public sealed record CreateBranchRequest(
    Guid OperationId,
    string BranchCode,
    string DisplayName,
    string Phone,
    string AddressLine,
    string ActivityModeOverride,
    bool InventoryEnabled = true,
    bool ShiftsEnabled = false,
    bool ApprovalsEnabled = false,
    bool DepartmentsEnabled = false);

/// <summary>
/// Has no branch code; its flag defaults match creation.
/// </summary>
public sealed record UpdateBranchRequest(
    Guid OperationId,
    long ExpectedVersion,
    string DisplayName,
    string Phone,
    string AddressLine,
    string ActivityModeOverride,
    bool InventoryEnabled = true,
    bool ShiftsEnabled = false,
    bool ApprovalsEnabled = false,
    bool DepartmentsEnabled = false);

public sealed record ArchiveBranchRequest(Guid OperationId, long ExpectedVersion, string ReasonAr);
