namespace SolneNix.Core.Util;

/// Injectable time source.
public interface IClock
{
    /// <summary>
    /// Lets tests supply the time.
    /// </summary>
    DateTime UtcNow { get; }
}
