/*
 * Decides whether a message is logged by matching its error category to a volume threshold. Each
 * of the five error categories has a LogLevel that gives its current volume. The volume comes from
 * a manual override if one is set, and otherwise from a config entry read on every access. The
 * base constructor pins every category to DEFAULT. Subclasses can clear and refill the protected
 * table. SetLogLevel pins a volume and ResetLogLevel goes back to config.
 */
using System;
using System.Collections.Generic;

using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class LoggerLevelMgr
    {
        /// <summary>
        /// Keyed by error category, one entry each for FATAL, DEFAULT, WARNING, TRACE and INFO.
        /// </summary>
        protected Dictionary<StandardLoggerLevel.ERROR_LEVEL, LogLevel> _volumes = new Dictionary<StandardLoggerLevel.ERROR_LEVEL, LogLevel>();

        public LoggerLevelMgr()
        {
            LogLevel logLevel = null;

            logLevel = new LogLevel(null, StandardLoggerLevel.ERROR_LEVEL.FATAL, null);
            logLevel.SetManualOverride(StandardLoggerLevel.VOLUME_LEVEL.DEFAULT);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.FATAL, logLevel);

            logLevel = new LogLevel(null, StandardLoggerLevel.ERROR_LEVEL.DEFAULT, null);
            logLevel.SetManualOverride(StandardLoggerLevel.VOLUME_LEVEL.DEFAULT);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.DEFAULT, logLevel);

            logLevel = new LogLevel(null, StandardLoggerLevel.ERROR_LEVEL.WARNING, null);
            logLevel.SetManualOverride(StandardLoggerLevel.VOLUME_LEVEL.DEFAULT);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.WARNING, logLevel);

            logLevel = new LogLevel(null, StandardLoggerLevel.ERROR_LEVEL.TRACE, null);
            logLevel.SetManualOverride(StandardLoggerLevel.VOLUME_LEVEL.DEFAULT);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.TRACE, logLevel);

            logLevel = new LogLevel(null, StandardLoggerLevel.ERROR_LEVEL.INFO, null);
            logLevel.SetManualOverride(StandardLoggerLevel.VOLUME_LEVEL.DEFAULT);
            _volumes.Add(StandardLoggerLevel.ERROR_LEVEL.INFO, logLevel);
        }

        /// <summary>
        /// Returns false when the level is not a StandardLoggerLevel or its category has no entry.
        /// Otherwise a message is logged when the category's current volume is greater than or
        /// equal to the message's volume. For example, a category at DEFAULT accepts a message
        /// whose volume is DEFAULT.
        /// </summary>
        virtual public bool ShouldLog(
            Logger logger,
            LoggerLevel loggerLevel)
        {
            StandardLoggerLevel level = loggerLevel as StandardLoggerLevel;
            if (level == null)
            {
                return false;
            }

            if (!_volumes.ContainsKey(level.ErrorLevel))
            {
                return false;
            }

            LogLevel logLevel = _volumes[level.ErrorLevel];

            StandardLoggerLevel.VOLUME_LEVEL volumeLevel = logLevel.VolumeLevel;
            return volumeLevel >= level.VolumeLevel;
        }

        virtual public void SetLogLevel(
            Logger logger,
            LoggerLevel loggerLevel)
        {
            StandardLoggerLevel level = loggerLevel as StandardLoggerLevel;
            if (level == null)
            {
                return;
            }

            if (_volumes.ContainsKey(level.ErrorLevel))
            {
                LogLevel logLevel = _volumes[level.ErrorLevel];
                logLevel.SetManualOverride(level.VolumeLevel);
            }
        }

        /// <summary>
        /// Once the override is cleared, the volume is read from config. The LogLevels built by the
        /// base constructor have no provider, so the lookup throws inside VolumeLevel and DEFAULT
        /// is used.
        /// </summary>
        virtual public void ResetLogLevel(
            Logger logger,
            LoggerLevel loggerLevel)
        {
            StandardLoggerLevel level = loggerLevel as StandardLoggerLevel;
            if (level == null)
            {
                return;
            }

            if (_volumes.ContainsKey(level.ErrorLevel))
            {
                LogLevel logLevel = _volumes[level.ErrorLevel];
                logLevel.ClearManualOverride();
            }
        }

        /// <summary>
        /// Returns the live dictionary itself, so changes made by callers affect later ShouldLog
        /// checks.
        /// </summary>
        public Dictionary<StandardLoggerLevel.ERROR_LEVEL, LogLevel> Volumes { get { return _volumes; } }

        //------------------------------------------------------
    /* 
     * CLASS: LogLevel
     */ 
    //------------------------------------------------------
    public class LogLevel : LoggerLevel
    {
        ConfigReaders.IConfigReaderProvider _configReaderProvider;
        StandardLoggerLevel.ERROR_LEVEL _errorLevel;
        string _configEntry;

        bool _manualOverride;
        StandardLoggerLevel.VOLUME_LEVEL _manualVolumeLevel;

        /// <summary>
        /// This constructor pins a fixed volume from the start. The other constructor leaves the
        /// override off, so the volume comes from the config entry.
        /// </summary>
        public LogLevel(
            StandardLoggerLevel.ERROR_LEVEL errorLevel,
            StandardLoggerLevel.VOLUME_LEVEL volumeLevel)
        {
            this._errorLevel = errorLevel;
            this._manualVolumeLevel = volumeLevel;
            _manualOverride = true;
        }


        public LogLevel(
            ConfigReaders.IConfigReaderProvider configReaderProvider,
            StandardLoggerLevel.ERROR_LEVEL errorLevel,
            string configEntry)
        {
            this._configReaderProvider = configReaderProvider;
            this._errorLevel = errorLevel;
            this._configEntry = configEntry;
        }

        public void SetManualOverride(StandardLoggerLevel.VOLUME_LEVEL volumeLevel)
        {
            _manualOverride = true;
            _manualVolumeLevel = volumeLevel;
        }

        public void ClearManualOverride()
        {
            _manualOverride = false;
        }

        public bool HasManualOverride()
        {
            return _manualOverride;
        }

        /// <summary>
        /// When there is no override, config is read again on every access, so a changed setting
        /// takes effect on the next check. The text is parsed first as a volume name, ignoring
        /// case, and then as an integer. Any failure along the way gives DEFAULT: no provider, no
        /// reader, a missing entry, or text that is neither a name nor a number.
        /// </summary>
        public StandardLoggerLevel.VOLUME_LEVEL VolumeLevel
        {
            get
            {
                if (_manualOverride)
                {
                    return _manualVolumeLevel;
                }

                try
                {
                    string entry = _configReaderProvider.GetConfigReader.AppSetting(_configEntry);
                    try
                    {
                        return (StandardLoggerLevel.VOLUME_LEVEL)Enum.Parse(typeof(StandardLoggerLevel.VOLUME_LEVEL), entry, true);
                    }
                    catch
                    {
                        int numeric = Convert.ToInt32(entry);
                        return (StandardLoggerLevel.VOLUME_LEVEL)numeric;
                    }
                }
                catch
                {
                    return StandardLoggerLevel.VOLUME_LEVEL.DEFAULT;
                }
            }
        }
    }


    }
}
