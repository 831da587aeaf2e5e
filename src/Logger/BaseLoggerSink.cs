/*
 * Defines the base class that every log sink here derives from. It holds a logger, a config reader
 * provider and a level manager, and passes level checks and level changes to that manager. Log
 * runs three steps in order: ask the subclass whether it can write, build the message text, then
 * hand it to the subclass to write. Subclasses supply the enabled check and the write, and may
 * replace how the message is built.
 */
using System;

using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
	abstract public class BaseLoggerSink : ILoggerSink
	{
		/// <summary>
		/// Shared with subclasses through the Logger and ConfigReaderProvider properties. The level
		/// manager stays private and is reached only through ShouldLog and SetLoggerLevel.
		/// </summary>
		private Logger _logger;
        private ConfigReaders.IConfigReaderProvider _configReaderProvider;

		private LoggerLevelMgr _loggerLevelMgr;

		protected BaseLoggerSink(
			Logger logger,
            ConfigReaders.IConfigReaderProvider configReaderProvider,
			LoggerLevelMgr loggerLevelMgr
			)
		{
			this._logger = logger;
            this._configReaderProvider = configReaderProvider;
			this._loggerLevelMgr = loggerLevelMgr;
		}

        public Logger Logger { get { return _logger; } }
        public ConfigReaders.IConfigReaderProvider ConfigReaderProvider { get { return _configReaderProvider; } }
		private LoggerLevelMgr LoggerLevelMgr { get { return _loggerLevelMgr; } }

		public virtual bool ShouldLog(
			Logger logger,
			LoggerLevel loggerLevel)
		{
			return _loggerLevelMgr.ShouldLog(logger, loggerLevel);
		}

		/// <summary>
		/// Log does not call ShouldLog itself, so filtering by level happens before this method is
		/// called. Any exception from the three steps is rethrown as a LoggerException whose text
		/// names the step that failed, taken from stage, followed by the full text of the original
		/// exception.
		/// </summary>
		public virtual void Log(
			Logger logger,
			LoggerLevel loggerLevel,
			params object[] items)
		{
            string stage = "";

            try
            {
                stage = "Check internalLoggingEnabled";
                if (!internalLoggingEnabled(logger, loggerLevel))
                {
                    return;
                }

                stage = "Accessing BuildLogString";
                string logMessage = internalBuildLogString(logger, loggerLevel, items);

                stage = "Writing entry to log";
                internalWriteLogEntry(logger, loggerLevel, logMessage);
            }
            catch (Exception ex)
            {
                throw new LoggerException("Failed writing Log at '" + stage + "': " + ex.ToString());
            }

        }

		public virtual void SetLoggerLevel(
			Logger logger,
			LoggerLevel loggerLevel)
		{
			// The manager turns this into a manual override for the level's error category.
			// ShouldLog then uses that override instead of the configured value.
			_loggerLevelMgr.SetLogLevel(logger, loggerLevel);
		}

        abstract public bool internalLoggingEnabled(Logger logger, LoggerLevel loggerLevel);
        abstract public void internalWriteLogEntry(Logger logger, LoggerLevel loggerLevel, string logMessage);

        public virtual string internalBuildLogString(
			Logger logger,
			LoggerLevel loggerLevel,
			object[] items
			)
		{
			// The message is built from the current frame of the logger's current thread context.
			// Subclasses can override this to change the layout.
			return StandardLoggerLevel.BuildLogString(logger.CurrentThreadContext.CurrentFrame, loggerLevel, items);
		}
	}
}
