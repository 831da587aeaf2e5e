/*
 * Writes log messages to the Windows event log. sinkArgs names the event source and the log,
 * separated by a comma or a semicolon. If the source is not yet registered, the constructor
 * registers it under that log. Entries are then written through an EventLog bound to the source.
 * Every setup failure is reported as a LoggerException that names the step where it happened.
 */
using System;
using System.Diagnostics;

using Global = Aldetix.CodeLibrary.Utils.Threading.Global;
using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class WindowsEventLoggerSink : BaseLoggerSink
	{
		private EventLog _eventLog = null;

        public WindowsEventLoggerSink(
			Logger logger,
            ConfigReaders.IConfigReaderProvider configReaderProvider,
			LoggerLevelMgr loggerLevelMgr,
			string sinkArgs)
            : base(logger, configReaderProvider, loggerLevelMgr)
		{
            string stage = "";

            try
            {
                stage = "Parsing arguments...";
                // Exactly two tokens are needed, and empty pieces count. For example, "Src,,App"
                // splits into three tokens and is rejected. A null sinkArgs throws here and is
                // wrapped at the "Parsing arguments..." step.
                string[] tokens = sinkArgs.Split(",;".ToCharArray());
                if (tokens == null || tokens.Length != 2)
                {
                    // The catch below wraps this exception as well, so the final message contains
                    // both the stage and this text.
                    throw new LoggerException("Missing required arguments Windows Event Log Source and Event Log Name");
                }

                stage = "Checking SourceExists...";

                string source = tokens[0].Trim();
                string logName = tokens[1].Trim();

                if (!EventLog.SourceExists(source))
                {
                    stage = "Creating EventSourceCreationData...";
                    EventSourceCreationData eventSourceCreationData = new EventSourceCreationData(source, logName);

                    stage = "Creating EventSource...";
                    EventLog.CreateEventSource(eventSourceCreationData);
                }

                stage = "Creating logger...";
                // Only Source is set. WriteEntry writes under that source to the log it was
                // registered with.
                this._eventLog = new EventLog();

                stage = "Setting source...";
                _eventLog.Source = source;
            }
            catch (Exception ex)
            {
                throw new LoggerException("Problem accessing Windows Event at '" + stage + "': " + ex.ToString());
            }
        }

        public override bool internalLoggingEnabled(Logger logger, LoggerLevel loggerLevel)
        {
            return (_eventLog != null);
        }

        public override void internalWriteLogEntry(Logger logger, LoggerLevel loggerLevel, string logMessage)
        {
            // Written with no entry type, so the event log records it as an Information entry.
            _eventLog.WriteEntry(logMessage);
        }


        
    }
}
