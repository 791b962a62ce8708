/*
 * Immutable record contracts for inventory data: lists of quarantine items and count sessions with
 * a total, a generated barcode label with its encoded payload and SHA-256 hex, and per-row
 * outcomes of a CSV import batch.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Inventory;

/// <summary>
/// TotalCount is a separate field from Items, so nothing here requires it to equal the number of
/// items returned.
/// </summary>
public sealed record QuarantineItemListResponseContract(
    IReadOnlyList<QuarantineItemContract> Items,
    int TotalCount);

public sealed record CountSessionListResponseContract(
    IReadOnlyList<CountSessionContract> Items,
    int TotalCount);

public sealed record InventoryItemBarcodeLabelContract(
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    string BarcodeValue,
    long SalePriceMinor,
    string OutputFormat,
    string ContentType,
    string PayloadBase64,
    string? SharpPngPreviewBase64,
    int WidthPx,
    int HeightPx,
    string Sha256Hex,
    DateTimeOffset GeneratedAtUtc);

/// <summary>
/// Normalized payload, field errors and warnings travel as optional JSON strings rather than typed
/// objects.
/// </summary>
public sealed record CsvImportBatchRowContract(
    Guid RowId,
    int RowNumber,
    string OutcomeCode,
    string OutcomeLabelAr,
    string? NormalizedPrimaryKey,
    string? NormalizedPayloadJson,
    bool HadFormulaInjectionSanitized,
    bool TouchesSalePrice,
    bool TouchesCostOrOpeningStock,
    Guid? TargetEntityId,
    string? ErrorMessageAr,
    string? FieldErrorsJson,
    string? WarningsJson);
