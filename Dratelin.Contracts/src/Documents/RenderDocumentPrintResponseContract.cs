/*
 * Returns the outcome of rendering and printing one document: the requested and effective
 * profiles, the encoded output, and the delivery and reprint status.
 */
using System;

namespace Dratelin.Contracts.Documents;

/// <summary>
/// No parameter has a default, so all twenty-two must be supplied; ReprintSequenceNumber is the
/// only nullable one.
/// </summary>
public sealed record RenderDocumentPrintResponseContract(
	Guid SnapshotId,
	Guid ExecutionLogId,
	string DocumentKind,
	string DocumentNumber,
	string RequestedProfile,
	string EffectiveProfile,
	bool FallbackApplied,
	string FallbackReasonAr,
	string OutputFormat,
	string ContentType,
	string PayloadBase64,
	int ByteLength,
	string Sha256Hex,
	bool PrintedSuccessfully,
	bool PrintClaimedByDevice,
	string DeliveryStatusCode,
	string FaultMessageAr,
	bool HasPendingLocalWarning,
	string PendingLocalWarningAr,
	bool IsReprint,
	int? ReprintSequenceNumber,
	DateTimeOffset ExecutedAtUtc);
