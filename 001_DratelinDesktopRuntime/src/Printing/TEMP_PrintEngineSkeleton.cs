// TEMPORARY skeleton so the bridge compiles while the QuestPDF stand-in is written; deleted when
// SampleDocumentPrintEngine.cs and EscPosArabicRasterRenderer.cs come back into the build.
using Dratelin.Contracts.Desktop;
namespace Dratelin.Desktop.Runtime.Printing;
public sealed class SampleDocumentPrintEngine
{
    public SampleDocumentPrintEngine(string primaryFontFamily = "Segoe UI") { }
    public RenderedPrintArtifact RenderCommittedOrder(SampleReceiptDocumentInput input, SamplePrintProfile profile) => throw new NotImplementedException();
    public static SamplePrintProfile ParseProfileOrDefault(string? rawFormat) => throw new NotImplementedException();
    public (DesktopQualifiedSnapshotPrintResultContract Result, byte[] ArtifactBytes) RenderQualifiedSnapshot(DesktopQualifiedSnapshotPrintRequestContract request) => throw new NotImplementedException();
}
public static class EscPosArabicRasterRenderer
{
    public static byte[] CreateCashDrawerKickBytes() => throw new NotImplementedException();
    public static byte[] RenderReceiptToEscPos(EscPosReceiptInput input, int paperWidthMm = 80) => throw new NotImplementedException();
}
