/*
 * Carries the outcome of previewing a document snapshot: the requested and effective printer
 * profile with any fallback and its reason, brand and branch identity text, the HTML body, barcode
 * and QR values, and the profiles on offer.
 */
namespace Dratelin.Contracts.Documents;

public sealed record DocumentSnapshotPreviewContract(
    DocumentSnapshotSummaryContract Summary,
    string? RequestedProfile,
    string EffectiveProfile,
    bool FallbackApplied,
    string? FallbackReasonAr,
    string IdentitySourceMode,
    Guid? IdentityLogoAttachmentId,
    string BrandDisplayNameAr,
    string? HeaderTitleAr,
    string? FooterNoteAr,
    string? BranchPhoneDisplay,
    string? BranchAddressDisplay,
    string SafeHtmlBody,
    string? PrimaryBarcodeValue,
    string? PrimaryQrPayload,
    IReadOnlyList<PrinterProfileOptionContract> SupportedProfiles);
