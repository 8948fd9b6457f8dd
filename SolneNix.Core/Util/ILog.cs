/*
 * Logging contract; DriveApiClient falls back to NullLog when given none.
 */
namespace SolneNix.Core.Util;

public interface ILog
{
    void Info(string msg);
    void Warn(string msg);
    void Error(string msg, Exception? e = null);
}
