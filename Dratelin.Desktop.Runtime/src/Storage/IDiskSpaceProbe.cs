/*
 * Declares a query for the free bytes available at a directory.
 */
namespace Dratelin.Desktop.Runtime.Storage;

public interface IDiskSpaceProbe
{
    long GetAvailableFreeBytes(string targetDirectory);
}
