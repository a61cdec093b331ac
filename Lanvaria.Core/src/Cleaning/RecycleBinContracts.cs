/*
 * Three interfaces work per drive root: reading the recycle bin configuration, querying and
 * emptying the bin, and sending files or directories to it.
 */
namespace Lanvaria.Core.Cleaning;

public interface IRecycleBinInfo
{
    RecycleBinConfig Get(string driveRoot);
}

public interface IRecycleBinShell
{
    RecycleBinQuery Query(string driveRoot);
    int Empty(string driveRoot);
}

public interface IRecycleShellOps
{
    void SendFile(string path);
    void SendDirectory(string path);
}
