/*
 * Declares severity levels ordered Debug to Error and a listener that filters by level.
 */
namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message);
        bool WillLog(LogLevel level);
    }
}
