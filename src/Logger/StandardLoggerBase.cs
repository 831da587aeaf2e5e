/*
 * Gives a logger convenience methods that each fix an error category and a volume. Every method
 * builds a StandardLoggerLevel from the pair and passes it, with the message items, to the
 * inherited Log(loggerLevel, items). Names ending in _High map to VOLUME_LEVEL.DEFAULT, not to a
 * separate level. The other suffixes map to IMMEDIATE, MEDIUM, LOW and TRACE. The plain "Error"
 * methods use the DEFAULT error category.
 */
using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class StandardLoggerBase : Logger
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private StandardLoggerLevelMgr _mgr;

        public StandardLoggerBase() { }

        public StandardLoggerBase(StandardLoggerLevelMgr mgr)
        {
            this._mgr = mgr;
        }

        public StandardLoggerLevelMgr Mgr { get { return _mgr; } }



        /// <summary>
        /// A new StandardLoggerLevel is built on every call, so nothing is shared between calls.
        /// </summary>
        public void Log
            (StandardLoggerLevel.ERROR_LEVEL error,
            StandardLoggerLevel.VOLUME_LEVEL volume,
            params object[] items)
        {

            // build loggerLevel
            StandardLoggerLevel loggerLevel = new StandardLoggerLevel();
            loggerLevel.VolumeLevel = volume;
            loggerLevel.ErrorLevel = error;

            Log(loggerLevel, items);
        }


        public void LogInfo(StandardLoggerLevel.VOLUME_LEVEL volume,
            params object[] items)
        {
            // Fixes the error category to INFO and passes the caller's volume through.
            Log(StandardLoggerLevel.ERROR_LEVEL.INFO, volume, items);
        }

        /// <summary>
        /// Passes its arguments straight to Log. The convenience methods below all route through
        /// here.
        /// </summary>
        public void LogError
            (StandardLoggerLevel.ERROR_LEVEL error,
            StandardLoggerLevel.VOLUME_LEVEL volume,
            params object[] items)
        {
            Log(error, volume, items);
        }

        /// <summary>
        /// Fatal messages always use the IMMEDIATE volume.
        /// </summary>
        public void LogFatal(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.FATAL,
                StandardLoggerLevel.VOLUME_LEVEL.IMMEDIATE, items);
        }

        public void LogError_Immediate(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.DEFAULT,
                StandardLoggerLevel.VOLUME_LEVEL.IMMEDIATE, items);
        }

        /// <summary>
        /// Like every _High variant, this passes VOLUME_LEVEL.DEFAULT.
        /// </summary>
        public void LogError_High(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.DEFAULT,
                StandardLoggerLevel.VOLUME_LEVEL.DEFAULT, items);
        }

        public void LogError_Medium(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.DEFAULT,
                StandardLoggerLevel.VOLUME_LEVEL.MEDIUM, items);
        }

        public void LogError_Low(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.DEFAULT,
                StandardLoggerLevel.VOLUME_LEVEL.LOW, items);
        }

        public void LogError_Trace(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.DEFAULT,
                StandardLoggerLevel.VOLUME_LEVEL.TRACE, items);
        }

        public void LogWarning_Immediate(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.WARNING,
                StandardLoggerLevel.VOLUME_LEVEL.IMMEDIATE, items);
        }

        public void LogWarning_High(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.WARNING,
                StandardLoggerLevel.VOLUME_LEVEL.DEFAULT, items);
        }

        public void LogWarning_Medium(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.WARNING,
                StandardLoggerLevel.VOLUME_LEVEL.MEDIUM, items);
        }

        public void LogWarning_Low(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.WARNING,
                StandardLoggerLevel.VOLUME_LEVEL.LOW, items);
        }

        public void LogWarning_Trace(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.WARNING,
                StandardLoggerLevel.VOLUME_LEVEL.TRACE, items);
        }

        /// <summary>
        /// The Trace group uses the TRACE error category. The suffix still picks the volume, so
        /// LogTrace_Trace is TRACE category at TRACE volume.
        /// </summary>
        public void LogTrace_Immediate(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.TRACE,
                StandardLoggerLevel.VOLUME_LEVEL.IMMEDIATE, items);
        }

        public void LogTrace_High(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.TRACE,
                StandardLoggerLevel.VOLUME_LEVEL.DEFAULT, items);
        }

        public void LogTrace_Medium(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.TRACE,
                StandardLoggerLevel.VOLUME_LEVEL.MEDIUM, items);
        }

        public void LogTrace_Low(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.TRACE,
                StandardLoggerLevel.VOLUME_LEVEL.LOW, items);
        }

        public void LogTrace_Trace(params object[] items)
        {
            LogError(StandardLoggerLevel.ERROR_LEVEL.TRACE,
                StandardLoggerLevel.VOLUME_LEVEL.TRACE, items);
        }

        public void LogInfo_Immediate(params object[] items)
        {
            LogInfo(StandardLoggerLevel.VOLUME_LEVEL.IMMEDIATE, items);
        }

        /// <summary>
        /// INFO category at VOLUME_LEVEL.DEFAULT, following the same _High mapping.
        /// </summary>
        public void LogInfo_High(params object[] items)
        {
            LogInfo(StandardLoggerLevel.VOLUME_LEVEL.DEFAULT, items);
        }

        public void LogInfo_Medium(params object[] items)
        {
            LogInfo(StandardLoggerLevel.VOLUME_LEVEL.MEDIUM, items);
        }

        public void LogInfo_Low(params object[] items)
        {
            LogInfo(StandardLoggerLevel.VOLUME_LEVEL.LOW, items);
        }

        public void LogInfo_Trace(params object[] items)
        {
            LogInfo(StandardLoggerLevel.VOLUME_LEVEL.TRACE, items);
        }
        
    }
}
