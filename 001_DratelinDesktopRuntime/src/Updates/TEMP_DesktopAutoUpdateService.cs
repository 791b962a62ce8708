// TEMPORARY skeleton so the project compiles while the real class is written; deleted by its issue.
namespace Dratelin.Desktop.Runtime.Updates;
public static class DesktopAutoUpdateService
{
    public static void PrepareUpdatePackage(string packageFilePath, string expectedSha256, string stationDatabasePath, ReadOnlySpan<byte> stationDbKey) => throw new NotImplementedException();
}
