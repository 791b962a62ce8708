/*
 * Immutable record of one operation's acknowledged result, with optional result reference and
 * conflict.
 */
namespace Dratelin.Desktop.Runtime.Storage;
public sealed record LocalSyncReceiptContract(
	Guid OperationId,
	string Status,
	string? ResultRef,
	string ResponseSnapshotJson,
	string MessageAr,
	Guid? ConflictId,
	DateTimeOffset AcknowledgedAtUtc);
