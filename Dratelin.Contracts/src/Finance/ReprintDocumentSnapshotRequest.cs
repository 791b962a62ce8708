/*
 * Request record for a reprint; both parameters have defaults, so the record can be constructed
 * with no arguments.
 */
namespace Dratelin.Contracts.Finance;

public sealed record ReprintDocumentSnapshotRequest(string? ReasonAr = null, bool SimulatePrinterTransportFailure = false);
