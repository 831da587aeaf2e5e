/*
 * Replaces the fixed volume table of the base manager with one driven by config. Each error
 * category gets a LogLevel whose threshold is read from "{prefix}.Logging.Volume.<name>". For
 * example, the prefix "MyApp" gives "MyApp.Logging.Volume.FATAL". None has a manual override, so
 * thresholds follow config until SetLogLevel pins one. The DEFAULT category reads the ".ERROR"
 * entry.
 */
using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class StandardLoggerLevelMgr : LoggerLevelMgr
	{
        private ConfigReaders.IConfigReaderProvider _configReaderProvider;

        public StandardLoggerLevelMgr(
            string configPrefix, ConfigReaders.IConfigReaderProvider configReaderProvider)
		{
            this._configReaderProvider = configReaderProvider;

            // The base constructor has already filled the table. Clearing it first keeps the Add
            // calls below from failing on duplicate keys.
            _volumes.Clear();

            LogLevel logLevel = null;
            string configEntry = null;

            configEntry = string.Format("{0}.Logging.Volume.FATAL", configPrefix);
            logLevel = new LogLevel(_configReaderProvider, StandardLoggerLevel.ERROR_LEVEL.FATAL, configEntry);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.FATAL, logLevel);

            configEntry = string.Format("{0}.Logging.Volume.ERROR", configPrefix);
            logLevel = new LogLevel(_configReaderProvider, StandardLoggerLevel.ERROR_LEVEL.DEFAULT, configEntry);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.DEFAULT, logLevel);

            configEntry = string.Format("{0}.Logging.Volume.WARNING", configPrefix);
            logLevel = new LogLevel(_configReaderProvider, StandardLoggerLevel.ERROR_LEVEL.WARNING, configEntry);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.WARNING, logLevel);

            configEntry = string.Format("{0}.Logging.Volume.TRACE", configPrefix);
            logLevel = new LogLevel(_configReaderProvider, StandardLoggerLevel.ERROR_LEVEL.TRACE, configEntry);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.TRACE, logLevel);

            configEntry = string.Format("{0}.Logging.Volume.INFO", configPrefix);
            logLevel = new LogLevel(_configReaderProvider, StandardLoggerLevel.ERROR_LEVEL.INFO, configEntry);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.INFO, logLevel);
        }
    }
}
