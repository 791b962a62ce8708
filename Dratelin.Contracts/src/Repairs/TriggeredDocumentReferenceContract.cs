/*
 * Sealed positional record referencing a triggered document by TriggerId, with its status, a
 * printable flag and a trigger timestamp.
 */
namespace Dratelin.Contracts.Repairs;

public sealed record TriggeredDocumentReferenceContract(
    Guid TriggerId,
    string DocumentKind,
    string OrderNumber,
    string StatusCode,
    string StatusLabelAr,
    bool CanClaimPrinted,
    DateTimeOffset TriggeredAtUtc);
