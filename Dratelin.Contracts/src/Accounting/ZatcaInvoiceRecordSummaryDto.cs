using System;

namespace Dratelin.Contracts.Accounting;

/// <summary>
/// Compliance summary of a single issued ZATCA (Phase 1 / Phase 2) invoice.
/// </summary>
public sealed record ZatcaInvoiceRecordSummaryDto(
    Guid ZatcaInvoiceId,
    string SourceDocumentKind,
    Guid SourceEntityId,
    string DocumentNumber,
    Guid InvoiceUuid,
    string PhaseIssued,
    string InvoiceTypeCode,
    string InvoiceSubTypeCode,
    string BuyerNameAr,
    string BuyerVatNumber,
    long TaxableAmountMinor,
    long VatAmountMinor,
    long TotalWithVatMinor,
    string CurrencyCode,
    long Icv,
    string SubmissionStatus,
    string SubmissionStatusAr,
    string? QrCodePayloadBase64,
    bool HasSignedXml,
    string? WarningsSummaryAr,
    string? ErrorsSummaryAr,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset? SubmittedAtUtc);
