using System;

namespace Dratelin.Contracts.Repairs;

/// <summary>Read-only projection of a repair assignment.</summary>
public sealed record RepairAssignmentContract(
    Guid Id,
    Guid EmployeeId,
    Guid? EmployeeUserId,
    string EmployeeDisplayName,
    bool IsExternalSpecialist,
    bool IsActive,
    Guid AssignedByUserId,
    DateTimeOffset AssignedAtUtc,
    DateTimeOffset? UnassignedAtUtc,
    string? NotesAr);
