/*
 * Defines immutable records describing published document template versions, plus a per-kind
 * overview that bundles a draft, the current published version and its version history.
 */
namespace Dratelin.Contracts.Documents;

/// <summary>
/// Positional record with value equality. The nullable PreviousVersionId can link a version to an
/// earlier one, and VersionNumber and RowVersion travel with each version.
/// </summary>
public sealed record DocumentTemplateVersionContract(
    System.Guid Id,
    System.Guid TenantId,
    System.Guid? BranchId,
    string DocumentKind,
    string DocumentKindLabelAr,
    string TemplateCode,
    int VersionNumber,
    string HeaderTitleAr,
    string LogoSourceMode,
    System.Guid? LogoAttachmentId,
    string FooterNoteAr,
    decimal OptionalTaxPercent,
    string DefaultPrinterProfile,
    bool ShowBranchPhone,
    bool ShowBranchAddress,
    bool IsCurrentPublished,
    System.Guid? PreviousVersionId,
    string ChangeReasonAr,
    System.Guid PublishedByUserId,
    System.DateTimeOffset PublishedAtUtc,
    long RowVersion);

/// <summary>
/// Groups one document kind's draft, its current published version and a read-only history list
/// that reuses the version record shape.
/// </summary>
public sealed record DocumentTemplateOverviewContract(
    string DocumentKind,
    string DocumentKindLabelAr,
    DocumentTemplateDraftContract Draft,
    DocumentTemplateVersionContract CurrentPublished,
    System.Collections.Generic.IReadOnlyList<DocumentTemplateVersionContract> VersionHistory);
