/*
 * Reports the free space available on the drive that holds a given directory, using DriveInfo.
 */
namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// Default disk-space probe backed by <see cref="DriveInfo"/>.
/// </summary>
public sealed class SystemDiskSpaceProbe : IDiskSpaceProbe
{
    public long GetAvailableFreeBytes(string targetDirectory)
    {
        // Relative paths resolve against the process's current directory before the drive root is
        // taken.
        var root = Path.GetPathRoot(Path.GetFullPath(targetDirectory))
                   ?? throw new InvalidOperationException("Cannot resolve drive root for target directory.");
        var drive = new DriveInfo(root);
        return drive.AvailableFreeSpace;
    }
}
