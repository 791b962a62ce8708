/*
 * Immutable request records that describe a work-share split: a source entity, its total amount,
 * an optional rule, and per-technician percentage shares.
 */
namespace Dratelin.Contracts.Hr;

public sealed record CreateWorkShareItemRequest(
    Guid TechnicianId,
    decimal SharePercentage);

public sealed record CreateWorkSharesRequest(
    Guid BranchId,
    string SourceEntityType,
    Guid SourceEntityId,
    string SourceReferenceNumber,
    long TotalTaskAmountMinor,
    Guid? RuleId,
    List<CreateWorkShareItemRequest> Shares);
