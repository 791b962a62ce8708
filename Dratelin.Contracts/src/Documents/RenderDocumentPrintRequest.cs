namespace Dratelin.Contracts.Documents;

/// <summary>
/// Parameters for rendering a durable snapshot for preview or print.
/// </summary>
public sealed record RenderDocumentPrintRequest(
    string RequestedProfile = "THERMAL_80MM",
    IReadOnlyList<string>? AvailableProfiles = null,
    string RuntimeChannel = "WEB",
    Guid? StationId = null,
    string? PrinterName = null,
    bool IsReprint = false,
    string? ReprintReason = null,
    bool SimulateTransportFault = false,
    bool CommitPendingPrint = true,
    Guid? OperationId = null);
