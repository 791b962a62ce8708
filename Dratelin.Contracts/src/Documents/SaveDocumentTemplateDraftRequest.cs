/*
 * Immutable draft-save input; BranchId, DocumentKind, TemplateCode and HeaderTitleAr must be
 * passed, while omitted fields take defaults such as zero tax, an empty footer and a null
 * ExpectedDraftRowVersion.
 */
namespace Dratelin.Contracts.Documents;

public sealed record SaveDocumentTemplateDraftRequest(
    Guid? BranchId,
    string DocumentKind,
    string TemplateCode,
    string HeaderTitleAr,
    string LogoSourceMode = "WATERFALL_DEFAULT",
    Guid? LogoAttachmentId = null,
    string FooterNoteAr = "",
    decimal OptionalTaxPercent = 0m,
    string DefaultPrinterProfile = "THERMAL_80MM",
    bool ShowBranchPhone = true,
    bool ShowBranchAddress = true,
    long? ExpectedDraftRowVersion = null,
    Guid? OperationId = null);
