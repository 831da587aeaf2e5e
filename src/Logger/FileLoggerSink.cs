/*
 * Writes log messages by appending them to one text file, and can rotate that file into numbered
 * backups. Rotation settings come from the app settings of the config reader. They are read again
 * at most once per timeout period, and each setting falls back to its previous value if it can't
 * be read. Before each write, the sink checks the file's size and, for daily rotation, the date of
 * the last write. If rotation is needed, it shifts name.001, name.002 and so on up by one. The
 * first write of the sink adds a header line describing the config source. Writes that fail
 * because another process holds the file are retried a few times after short random sleeps.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Security;
using System.Security.Permissions;

using Global = Aldetix.CodeLibrary.Utils.Threading.Global;
using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class FileLoggerSink : BaseLoggerSink
    {
        public class LogRotation
        {
            /// <summary>
            /// The timeout is in seconds, since checkRefresh adds it with AddSeconds, so the
            /// default is ten minutes. Sizes are in bytes, since they are compared with
            /// FileInfo.Length: the default is 1,000,000 and MAX_SIZE is 100,000,000. The retention
            /// cap of 999 is the largest count that fits the three-digit ".000" extension format.
            /// </summary>
            public static readonly int DEFAULT_CONFIG_TIMEOUT = 600;
            public static readonly int DEFAULT_RETENTION_NUM = 30;
            public static readonly int MAX_RETENTION_NUM = 999;
            public static readonly int DEFAULT_MAX_SIZE = 1000000;
            public static readonly int MAX_SIZE = DEFAULT_MAX_SIZE * 100;

            private ConfigReaders.IConfigReaderProvider _configReaderProvider;

            private bool _enabled;
            /// <summary>
            /// Starts at DateTime.MinValue so that the first property read always loads settings
            /// from config.
            /// </summary>
            private DateTime _lastChecked = DateTime.MinValue;
            private int _configTimeout = DEFAULT_CONFIG_TIMEOUT;

            public enum ROTATION_TYPE
            {
                DAILY,
                SIZE_BASED
            }

            private ROTATION_TYPE _rotationType;
            private int _numToRetain = DEFAULT_RETENTION_NUM;
            private int _maxSize = DEFAULT_MAX_SIZE;

            public LogRotation(
                ConfigReaders.IConfigReaderProvider configReaderProvider)
            {
                this._configReaderProvider = configReaderProvider;

            }

            public bool Enabled
            {
                get
                {
                    checkRefresh();
                    return _enabled;
                }
            }

            public int ConfigTimeout
            {
                get
                {
                    checkRefresh();
                    // Clamped only here: checkRefresh uses the raw value. With a negative timeout
                    // the stale time is already in the past, so settings are read again on every
                    // access.
                    return Math.Max(0, _configTimeout);
                }
            }

            public ROTATION_TYPE RotationType
            {
                get
                {
                    checkRefresh();
                    return _rotationType;
                }
            }

            public int NumToRetain
            {
                get
                {
                    checkRefresh();
                    // Clamps the count into the range 0 to 999. For example, a configured value of
                    // 5000 gives 999, and -3 gives 0.
                    if (_numToRetain > MAX_RETENTION_NUM)
                    {
                        return MAX_RETENTION_NUM;
                    }
                    return Math.Max(0, _numToRetain);
                }
            }

            public int MaxSize
            {
                get
                {
                    checkRefresh();
                    return _maxSize;
                }
            }

            private string appKey(string relativeKey)
            {
                return "Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation." + relativeKey;
            }

            /// <summary>
            /// When the provider is null the method returns before _lastChecked is set, so the
            /// defaults stay in force and _enabled stays false. A refresh happens only once
            /// _lastChecked plus the timeout is not later than the current time. Example: with the
            /// default of 600 and a last check at 10:00:00, no new read happens before 10:10:00.
            /// </summary>
            private void checkRefresh()
            {
                if (_configReaderProvider == null)
                {
                    return;
                }

                DateTime stale = _lastChecked.AddSeconds(_configTimeout);
                int cmp = stale.CompareTo(DateTime.Now);
                if (cmp > 0)
                {
                    return;
                }

                try
                {
                    ConfigReaders.BaseReader cfg = null;
                    try
                    {
                        cfg = _configReaderProvider.GetConfigReader;
                    }
                    catch
                    {
                    }

                    // The finally block still stamps _lastChecked on this early return, so a
                    // failing or missing reader is not retried until the timeout has passed again.
                    if (cfg == null)
                    {
                        return;
                    }

                    try
                    {
                        _enabled = cfg.AppSettingBool(appKey("Enabled"));
                    }
                    catch
                    {
                    }
                    // Once rotation is turned off, the other settings are not read. They keep
                    // whatever values they had before.
                    if (!_enabled)
                    {
                        return;
                    }

                    try
                    {
                        _configTimeout = cfg.AppSettingInt(appKey("ConfigTimeout"));
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The rotation type is parsed by name, ignoring case, so "daily" and
                        // "Size_Based" are both accepted. A bad or missing value keeps the
                        // previous type.
                        _rotationType = (ROTATION_TYPE)(Enum.Parse(typeof(ROTATION_TYPE), cfg.AppSetting(appKey("RotationType")), true));
                    }
                    catch
                    {
                    }

                    try
                    {
                        _numToRetain = cfg.AppSettingInt(appKey("NumToRetain"));
                    }
                    catch
                    {
                    }

                    try
                    {
                        _maxSize = cfg.AppSettingInt(appKey("MaxSize"));
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    _lastChecked = DateTime.Now;
                }
            }
        }

        private string _fileName;
        private string _filePath;
        private LogRotation _logRotation;
        private bool _firstTime = true;

        /// <summary>
        /// sinkArgs is used as the log file path. A null path turns logging off through
        /// internalLoggingEnabled.
        /// </summary>
        public FileLoggerSink(
            Logger logger,
            ConfigReaders.IConfigReaderProvider configReaderProvider,
            LoggerLevelMgr loggerLevelMgr,
            string sinkArgs
            )
            : base(logger, configReaderProvider, loggerLevelMgr)
        {
            _fileName = sinkArgs;
            _filePath = Path.GetDirectoryName(_fileName);
            _logRotation = new LogRotation(configReaderProvider);
        }

        public string FilePath { get { return _filePath; } }
        public string FileName { get { return _fileName; } }
        public bool FirstTime { get { return _firstTime; } }

        public LogRotation Rotation { get { return _logRotation; } }


        /// <summary>
        /// Example with NumToRetain 3, where log, log.001 and log.002 exist. The search stops at
        /// i=2, which is below the limit. Then .002 moves to .003, .001 to .002, and log to .001.
        /// If log.003 already existed, it is deleted, along with any unbroken run of higher numbers
        /// (.004, .005 and so on) left from a larger earlier retention. The shift then starts from
        /// i=2.
        /// </summary>
        private void doRotateLog()
        {
            int retain = _logRotation.NumToRetain;
            int i = retain;

            string ext = null;
            string old = null;
            string cur = null;

            // Find the oldest unfilled file name
            while (i > 0)
            {
                ext = i.ToString("000");
                old = _fileName + "." + ext;
                if (File.Exists(old))
                {
                    break;
                }

                i--;
            }

            // If we are at the retain level, delete & count again. With nothing to retain no name
            // was looked at, and only the files from ".001" up are deleted.
            if (i == retain)
            {
                if (old != null) File.Delete(old);

                int num = retain + 1;
                while (true)
                {
                    ext = num.ToString("000");
                    old = _fileName + "." + ext;
                    if (!File.Exists(old))
                    {
                        break;
                    }

                    File.Delete(old);
                    num++;
                }

                i--;
            }

            // Works from the highest number down, so each target name has already been moved out
            // of the way before File.Move needs it.
            while (i > 0)
            {
                ext = i.ToString("000");
                old = _fileName + "." + ext;

                if (File.Exists(old))
                {
                    cur = _fileName + "." + (i + 1).ToString("000");
                    File.Move(old, cur);
                }

                i--;
            }

            if (File.Exists(_fileName))
            {
                File.Move(_fileName, _fileName + ".001");
            }
        }

        public override bool internalLoggingEnabled(Logger logger, LoggerLevel loggerLevel)
        {
            return (_fileName != null);
        }

        public override void internalWriteLogEntry(Logger logger, LoggerLevel loggerLevel, string logMessage)
        {
            // The flag is cleared before any work is done. The permission assert and the header
            // line therefore happen on only one call, even if that call throws.
            bool firstTime = _firstTime;
            _firstTime = false;

            if (firstTime)
            {
                // The assertion covers the log's directory, taken from the full path so that a bare
                // or relative file name works too, and is made on the first write only.
                FileIOPermission fp = new FileIOPermission(FileIOPermissionAccess.AllAccess, Path.GetDirectoryName(Path.GetFullPath(_fileName)));
                fp.Assert();
            }

            bool rotateLog = false;
            // The size limit applies to both rotation types. For example, a DAILY log that grows
            // past MaxSize in the middle of the day is still rotated. Daily rotation compares
            // local dates, so the first write on a new day rotates a file that was last written on
            // an earlier day.
            if (_logRotation.Enabled && File.Exists(_fileName))
            {
                FileInfo fi = new FileInfo(_fileName);
                if (!rotateLog && fi.Length > _logRotation.MaxSize)
                {
                    rotateLog = true;
                }

                if (!rotateLog && _logRotation.RotationType == LogRotation.ROTATION_TYPE.DAILY)
                {
                    DateTime lastWrite = fi.LastWriteTime.Date;
                    DateTime today = DateTime.Now.Date;

                    if (lastWrite != today)
                    {
                        rotateLog = true;
                    }
                }
            }

            if (rotateLog)
            {
                doRotateLog();
            }

            Random sleeper = new Random();
            Regex reIgnore = new Regex("^The process cannot access the file '[^']+' because it is being used by another process");

            int tcnt = 0;
            // Only an IOException whose message matches the "being used by another process" text
            // is retried. It sleeps 0 to 126 ms, up to five times, so there are at most six
            // attempts. Any other IOException, and the sixth failure, is rethrown.
            while (true)
            {
                try
                {
                    using (StreamWriter writer = File.AppendText(_fileName))
                    {
                        if (firstTime)
                        {
                            // The header and the config description that follows it end up on the
                            // same line, ahead of the first message.
                            writer.Write("FILE LOG: {0}; ", _fileName);

                            ConfigReaders.BaseReader cfg = null;
                            try
                            {
                                cfg = ConfigReaderProvider.GetConfigReader;
                            }
                            catch
                            {
                            }

                            if (cfg == null)
                            {
                                writer.WriteLine("<no config reader; error??>");
                            }
                            else
                            {
                                ConfigReaders.BaseFileReader fr = cfg as ConfigReaders.BaseFileReader;
                                if (fr != null)
                                {
                                    writer.WriteLine("FileReader: {0} ({1}, {2})",
                                        fr.AssemblyName, fr.ConfigFile, fr.ConfigInitContext);
                                }
                                else
                                {
                                    writer.WriteLine("Unknown ConfigReader");
                                }
                            }
                        }

                        writer.WriteLine(logMessage);
                    }

                    break;
                }
                catch (IOException ex)
                {
                    if (reIgnore.IsMatch(ex.Message) && tcnt < 5)
                    {
                        Threading.Global.SafeSleep(sleeper.Next(127));
                        tcnt++;
                        continue;
                    }

                    throw;
                }
            }
        }
    }
}
