using System;

namespace Dratelin.Contracts.Repairs;

/// <summary>Read-only projection of a repair status transition.</summary>
public sealed record RepairStatusEventContract(
    Guid Id,
    string FromStatusCode,
    string FromStatusLabelAr,
    string ToStatusCode,
    string ToStatusLabelAr,
    string? ReasonAr,
    string? NotesAr,
    string SourceChannel,
    Guid ActorUserId,
    DateTimeOffset OccurredAtUtc);
