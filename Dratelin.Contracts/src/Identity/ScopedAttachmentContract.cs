/*
 * Immutable description of one file attached to a work item within a tenant and branch, with its
 * size in bytes.
 */
namespace Dratelin.Contracts.Identity;

public sealed record ScopedAttachmentContract(
    Guid Id,
    Guid WorkItemId,
    Guid TenantId,
    Guid BranchId,
    string FileName,
    string ContentType,
    long ByteSize,
    string DocumentTitleAr,
    DateTimeOffset CreatedAtUtc);
