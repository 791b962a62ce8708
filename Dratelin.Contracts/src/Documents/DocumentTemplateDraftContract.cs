/*
 * Immutable positional record for an editable document template draft, scoped to a tenant and
 * optionally a branch.
 */
namespace Dratelin.Contracts.Documents;

/// <summary>
/// Records compare by value, so two drafts that differ only in RowVersion or UpdatedAtUtc are
/// unequal.
/// </summary>
public sealed record DocumentTemplateDraftContract(
    Guid Id,
    Guid TenantId,
    Guid? BranchId,
    string DocumentKind,
    string DocumentKindLabelAr,
    string TemplateCode,
    string HeaderTitleAr,
    string LogoSourceMode,
    Guid? LogoAttachmentId,
    string FooterNoteAr,
    decimal OptionalTaxPercent,
    string DefaultPrinterProfile,
    bool ShowBranchPhone,
    bool ShowBranchAddress,
    Guid? BasedOnVersionId,
    Guid UpdatedByUserId,
    DateTimeOffset UpdatedAtUtc,
    long RowVersion);
