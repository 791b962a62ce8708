/*
 * Immutable preview input; defaults select the draft, leaving RequestedProfile and VersionNumber
 * null.
 */
namespace Dratelin.Contracts.Documents;

public sealed record PreviewDocumentTemplateRequest(
    Guid? BranchId,
    string DocumentKind,
    string? RequestedProfile = null,
    bool UseDraft = true,
    int? VersionNumber = null);
