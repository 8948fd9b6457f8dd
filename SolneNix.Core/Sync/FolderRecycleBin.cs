namespace SolneNix.Core.Sync;

/// <summary>
/// Moves removed items into a folder of their own (the "Removed files" folder), under their own
/// name, numbered when the name is taken.
/// </summary>
public sealed class FolderRecycleBin : IRecycleBin
{
    private readonly string _dir;

    public FolderRecycleBin(string dir) => _dir = dir;

    public void Recycle(string fullPath)
    {
        Directory.CreateDirectory(_dir);
        var name = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar));
        var dest = Path.Combine(_dir, name);
        for (var i = 2; File.Exists(dest) || Directory.Exists(dest); i++)
            dest = Path.Combine(_dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        if (Directory.Exists(fullPath)) Directory.Move(fullPath, dest);
        else File.Move(fullPath, dest);
    }
}
