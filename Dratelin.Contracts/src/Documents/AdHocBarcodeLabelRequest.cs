/*
 * Carries the inputs for one barcode or QR label print as an immutable record; every parameter has
 * a default, so callers pass only what differs.
 */
using System;

namespace Dratelin.Contracts.Documents;

/// <summary>
/// Positional record: equality compares all thirteen values, and a with expression copies it with
/// changes.
/// </summary>
public sealed record AdHocBarcodeLabelRequest(
	string LabelKind = "DEVICE_BARCODE_LABEL",
	string BarcodeValue = "",
	string? QrPayload = null,
	string PrimaryTitleAr = "",
	string? SubtitleAr = null,
	string? PriceOrWarrantyTextAr = null,
	string SourceType = "REPAIR_ORDER",
	Guid? SourceId = null,
	string OutputMode = "PNG",
	string RuntimeChannel = "WEB",
	Guid? StationId = null,
	string? PrinterName = null,
	Guid? OperationId = null);
