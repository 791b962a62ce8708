namespace Dratelin.Contracts.Desktop;

/// <summary>
/// Represents the shared browser-desktop bridge message envelope.
/// </summary>
public sealed record DesktopBridgeEnvelopeContract<TPayload>(
    string SchemaVersion,
    string Channel,
    string Purpose,
    string Origin,
    string CorrelationId,
    string MessageName,
    TPayload? Payload);
