/*
 * Declares three members, each taking a Logger and a LoggerLevel; Log also accepts any number of
 * items.
 */
namespace Aldetix.CodeLibrary.Utils.Logger
{
    public interface ILoggerSink
    {
        bool ShouldLog(Logger logger, LoggerLevel loggerLevel);
        void Log(Logger logger, LoggerLevel loggerLevel, params object[] items);
        void SetLoggerLevel(Logger logger, LoggerLevel loggerLevel);
    }
}
