/*
 * Defines the request that records a contact outcome with optional notes, and the view of a
 * contact attempt with its channel, template, outcome and timestamps.
 */
namespace Dratelin.Contracts.Reporting;

public sealed record RecordContactOutcomeRequest(string Outcome, string? NotesAr = null);

public sealed record ContactAttemptDto(
    Guid Id,
    Guid BranchId,
    string CustomerName,
    Guid? RepairOrderId,
    string Channel,
    string? PhoneNumber,
    string? DraftTemplateKey,
    string Outcome,
    DateTimeOffset DraftOpenedAtUtc,
    DateTimeOffset? ResultRecordedAtUtc,
    string? NotesAr);
