/*
 * Immutable publish input; ChangeReasonAr and OperationId may be omitted and then default to null.
 */
namespace Dratelin.Contracts.Documents;

public sealed record PublishDocumentTemplateRequest(
    Guid? BranchId,
    string DocumentKind,
    string? ChangeReasonAr = null,
    Guid? OperationId = null);
