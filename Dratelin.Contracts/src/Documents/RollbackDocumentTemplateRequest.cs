/*
 * Immutable rollback input; TargetVersionNumber must be passed, while the reason and OperationId
 * default to null.
 */
namespace Dratelin.Contracts.Documents;

public sealed record RollbackDocumentTemplateRequest(
    Guid? BranchId,
    string DocumentKind,
    int TargetVersionNumber,
    string? RollbackReasonAr = null,
    Guid? OperationId = null);
