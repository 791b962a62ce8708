/*
 * Immutable positional records that carry export-job and WhatsApp-draft requests and their
 * results, holding data only, with defaults on optional request fields.
 */
using System;

namespace Dratelin.Contracts.Reporting;

/// <summary>
/// Only BranchId and ScopeKind must be passed; omitted arguments leave Format as CSV and the filter
/// and date bounds null.
/// </summary>
public sealed record CreateExportJobRequest(
    Guid BranchId,
    string ScopeKind,
    string Format = "CSV",
    string? FilterPayloadJson = null,
    DateTimeOffset? DateFromUtc = null,
    DateTimeOffset? DateToUtc = null
);

public sealed record ExportJobSummaryDto(
    Guid JobId,
    string JobNumber,
    string ScopeKind,
    string Status,
    string FileName,
    long FileSizeBytes,
    int RowCount,
    string DownloadUrl,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset CreatedAtUtc
);

/// <summary>
/// Nullable ids allow a draft without a customer or repair order id; the template key defaults to
/// READY_FOR_DELIVERY.
/// </summary>
public sealed record CreateWhatsAppDraftRequest(
    Guid BranchId,
    Guid? CustomerId,
    string CustomerName,
    Guid? RepairOrderId,
    string RawPhoneNumber,
    string DraftTemplateKey = "READY_FOR_DELIVERY",
    string? CustomMessage = null,
    string? OrderNumber = null,
    string? DeviceSummary = null,
    string? TrackingUrl = null,
    string? AmountFormatted = null
);

public sealed record WhatsAppDraftResponseDto(
    Guid AttemptId,
    string DraftUrl,
    string NormalizedPhoneNumber,
    string DraftText,
    DateTimeOffset OpenedAtUtc
);
