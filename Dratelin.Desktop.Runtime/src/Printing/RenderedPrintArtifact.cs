using Dratelin.Contracts.Desktop;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Successful render of a print payload together with its result metadata.
/// </summary>
public sealed record RenderedPrintArtifact(
    DesktopSamplePrintResultContract Metadata,
    byte[] RawBytes);
