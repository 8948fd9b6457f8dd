namespace SolneNix.Core.Util;

/// The computer's own clock.
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
