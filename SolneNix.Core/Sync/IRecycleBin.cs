/*
 * Contract for moving a local file into a recycle bin.
 */
namespace SolneNix.Core.Sync;

public interface IRecycleBin
{
    void Recycle(string fullPath);
}
