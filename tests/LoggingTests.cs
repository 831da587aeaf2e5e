/*
 * Exercises the logging library: StandardLogger built from App.config sink entries, level
 * filtering by configured volume, the log line format, the file sink's header and rotation, the
 * memory sink, the event log sink and the singleton helper. The memory sink's lines are shared
 * across the process, so tests read only the lines written after a recorded line number through
 * LinesSince, and the assembly attribute below turns off parallel test runs. The file tests hand
 * FileLoggerSink configs written by ConfigReaderTests.WriteConfig through FileConfigProvider.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using Aldetix.CodeLibrary.Utils.Logger;
using Xunit;

// Impersonation, the shared memory sink and the config caches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldetix.CodeLibrary.Utils.Tests
{
    /// <summary>A caller's own sink, named in App.config as a UserDefinedLoggerSink.</summary>
    public class CollectingSink : BaseLoggerSink
    {
        /// <summary>
        /// The argument text from the sink's config entry.
        /// </summary>
        public readonly string Args;
        public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

        public CollectingSink(Logger.Logger logger, IConfigReaderProvider provider, StandardLoggerLevelMgr mgr, string args)
            : base(logger, provider, mgr)
        {
            Args = args;
        }

        /// <summary>
        /// Accepts every level, so only the level manager decides what is written.
        /// </summary>
        public override bool internalLoggingEnabled(Logger.Logger logger, LoggerLevel loggerLevel) { return true; }

        public override void internalWriteLogEntry(Logger.Logger logger, LoggerLevel loggerLevel, string logMessage) { Lines.Add(logMessage); }
    }

    public class LoggingTests
    {
        /// <summary>Lines the (process-wide) memory sink took after line number 'before'.</summary>
        internal static string[] LinesSince(MemoryLoggerSink sink, int before)
        {
            // The end line is exclusive, so passing CurLine + 1 includes the newest line.
            return sink.RetrieveLogLines(before + 1, sink.CurLine + 1).Values.ToArray();
        }

        /// <summary>The message of a log line, after its header line.</summary>
        internal static string Body(string line)
        {
            // Each entry starts with a header line; everything after the first newline is the
            // message.
            return line.Substring(line.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
        }

        internal static StandardLogger MemoryLogger(string prefix, out MemoryLoggerSink sink)
        {
            // The prefix selects the sink entries in App.config; the prefixes used with this
            // helper configure exactly one memory sink.
            StandardLogger logger = StandardLogger.MakeStandardLogger(prefix, new AspNetStdReaderProvider());
            sink = (MemoryLoggerSink)logger.Sinks.Single();
            return logger;
        }

        private static int CurLine()
        {
            // The memory sink's line counter is shared, so even a sink with no logger shows the
            // current line number.
            return new MemoryLoggerSink(null, null, null, null).CurLine;
        }

        [Fact]
        public void MakeStandardLogger_RegistersConfiguredSinks_AndEachReceivesTheLine()
        {
            // Removes any log file from an earlier run so that the file check below sees only this
            // run's writes.
            File.Delete("/tmp/Aldetix.Tests.Job1.log");
            StandardLogger logger = StandardLogger.MakeStandardLogger("Job1", new AspNetStdReaderProvider());

            // Job1's entries list a file sink, a memory sink and CollectingSink, in that order.
            Assert.Equal(3, logger.Sinks.Count);
            FileLoggerSink file = Assert.IsType<FileLoggerSink>(logger.Sinks[0]);
            MemoryLoggerSink memory = Assert.IsType<MemoryLoggerSink>(logger.Sinks[1]);
            CollectingSink own = Assert.IsType<CollectingSink>(logger.Sinks[2]);
            // The text after the type name in the config entry is handed to the sink's
            // constructor.
            Assert.Equal("collected", own.Args);
            int before = memory.CurLine;

            logger.LogWarning_Medium("job one line");

            Assert.Contains("job one line", LinesSince(memory, before).Single());
            Assert.Contains("job one line", File.ReadAllText(file.FileName));
            Assert.Contains("job one line", own.Lines.Single());
        }

        [Fact]
        public void MakeStandardLogger_WithoutSinkCount_FallsBackToOneFileSink()
        {
            // With no sink count for the prefix, a single file sink is made, named after the
            // prefix at the C: root.
            StandardLogger logger = StandardLogger.MakeStandardLogger("NoSuchPrefix", new AspNetStdReaderProvider());

            FileLoggerSink sink = Assert.IsType<FileLoggerSink>(logger.Sinks.Single());
            Assert.Equal(@"C:\NoSuchPrefix.log", sink.FileName);
        }

        [Fact]
        public void MakeStandardLogger_BadSinkEntries_Throw()
        {
            // An entry with empty arguments, or one naming a type that isn't a sink, throws.
            Assert.Throws<LoggerException>(() => StandardLogger.MakeStandardLogger("EmptyArgs", new AspNetStdReaderProvider()));
            Assert.Throws<LoggerException>(() => StandardLogger.MakeStandardLogger("NotASink", new AspNetStdReaderProvider()));
        }

        [Fact]
        public void StandardLogger_StartUpLine_WrittenAtInfoLowOnly()
        {
            MemoryLoggerSink sink;
            int before = CurLine();

            // Making the 'Levels' logger writes one start-up line at INFO LOW.
            MemoryLogger("Levels", out sink);
            string line = LinesSince(sink, before).Single();
            Assert.Contains(" I L ", line);
            // The start-up message names the reader's config context, which this reader reports as
            // 'Not implemented'.
            Assert.Equal("Initialized logger based on config context of: Not implemented", Body(line));

            before = sink.CurLine;
            // The 'Quiet' volume doesn't allow INFO LOW, so no start-up line is written.
            MemoryLogger("Quiet", out sink);
            Assert.Empty(LinesSince(sink, before));
        }

        [Fact]
        public void LogShortcuts_WrittenWhenTheConfiguredVolumeAllows()
        {
            MemoryLoggerSink sink;
            StandardLogger logger = MemoryLogger("Levels", out sink);
            int before = sink.CurLine;

            logger.LogInfo_Low("info low");
            logger.LogInfo_Trace("info trace");
            logger.LogWarning_Low("warning low");       // volume "2"
            logger.LogWarning_Trace("warning trace");
            logger.LogError_High("error high");         // volume "loud" reads as DEFAULT
            logger.LogError_Medium("error medium");
            logger.LogFatal("fatal");

            string[] lines = LinesSince(sink, before);
            // Only entries that the configured volumes allow arrive, in order; both trace entries
            // and the medium error are dropped.
            Assert.Equal(new[] { "info low", "warning low", "error high", "fatal" }, lines.Select(Body));
            // The header carries a type letter and a volume letter, so INFO LOW shows as 'I L' and
            // WARNING LOW as 'W L'.
            Assert.Contains(" I L ", lines[0]);
            Assert.Contains(" W L ", lines[1]);
            Assert.Contains(" F I ", lines[3]);
        }

        [Fact]
        public void SetLogLevel_PinsAVolume_UntilResetLogLevel()
        {
            // 'Levels' allows INFO LOW but not INFO TRACE until SetLogLevel pins it; ResetLogLevel
            // returns to the configured volume.
            StandardLoggerLevelMgr mgr = new StandardLoggerLevelMgr("Levels", new AspNetStdReaderProvider());
            Assert.True(mgr.ShouldLog(null, StandardLoggerLevel.INFO_LOW));
            Assert.False(mgr.ShouldLog(null, StandardLoggerLevel.INFO_TRACE));

            mgr.SetLogLevel(null, StandardLoggerLevel.INFO_TRACE);
            Assert.True(mgr.ShouldLog(null, StandardLoggerLevel.INFO_TRACE));

            mgr.ResetLogLevel(null, StandardLoggerLevel.INFO_TRACE);
            Assert.False(mgr.ShouldLog(null, StandardLoggerLevel.INFO_TRACE));
        }

        private class OtherLevel : LoggerLevel { }

        private class Unprintable
        {
            public override string ToString() { throw new InvalidOperationException("no text"); }
        }

        [Fact]
        public void BuildLogString_WritesTimeLevelThreadCallerAndItems()
        {
            // The frame of this test, whose full method name must appear in the header.
            StackFrame frame = new StackFrame(0, false);

            // A null item is written as [null], and an item whose ToString throws is written as an
            // error note with its 1-based position, 4 here.
            string line = StandardLoggerLevel.BuildLogString(frame, StandardLoggerLevel.WARNING_MEDIUM, "a", null, 1, new Unprintable());

            // The header holds date and time, type and volume letters, T followed by the thread
            // id, and the caller's full method name.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d W M T\d+ Aldetix\.CodeLibrary\.Utils\.Tests\.LoggingTests\.BuildLogString_WritesTimeLevelThreadCallerAndItems\(\) ", line);
            Assert.StartsWith("a[null]1[error converting item #4: System.InvalidOperationException: no text", Body(line));
            // A level that isn't a StandardLoggerLevel gets '?' for both letters.
            Assert.Contains(" ? ? ", StandardLoggerLevel.BuildLogString(frame, new OtherLevel(), "x"));
        }

        [Fact]
        public void FileLoggerSink_WritesHeaderOnce_AndRotatesByDay()
        {
            string dir = ConfigReaderTests.TempDir();
            string config = ConfigReaderTests.WriteConfig(Path.Combine(dir, "daily.config"),
                "<add key=\"Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation.Enabled\" value=\"true\" />" +
                "<add key=\"Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation.RotationType\" value=\"daily\" />");
            string log = Path.Combine(dir, "daily.log");
            // With daily rotation on, a file last written yesterday is moved to .001 at the first
            // write.
            File.WriteAllText(log, "yesterday" + Environment.NewLine);
            File.SetLastWriteTime(log, DateTime.Now.AddDays(-1));
            Logger.Logger logger = new Logger.Logger();
            // FileConfigProvider supplies the rotation settings, and the plain LoggerLevelMgr lets
            // the ERROR entries through.
            logger.RegisterSink(new FileLoggerSink(logger, new FileConfigProvider(config), new LoggerLevelMgr(), log));

            logger.Log(StandardLoggerLevel.ERROR, "today 1");
            logger.Log(StandardLoggerLevel.ERROR, "today 2");

            Assert.Equal("yesterday" + Environment.NewLine, File.ReadAllText(log + ".001"));
            string[] lines = File.ReadAllLines(log);
            // The header names the log file, the reader's assembly and its config file.
            Assert.StartsWith("FILE LOG: " + log + "; FileReader: Aldetix.CodeLibrary.Utils.Tests (" + config, lines[0]);
            // After the header, each entry takes two lines, its header and its message, so the
            // messages sit at indexes 2 and 4 and the file has five lines.
            Assert.Equal(new[] { "today 1", "today 2" }, new[] { lines[2], lines[4] });
            Assert.Equal(5, lines.Length);
        }

        [Fact]
        public void FileLoggerSink_BareFileName_WritesHeaderAndFirstLine()
        {
            string log = "Aldetix.Tests.bare.log";
            File.Delete(log);
            Logger.Logger logger = new Logger.Logger();
            // A null provider means no rotation settings; the relative name is resolved against
            // the working folder.
            logger.RegisterSink(new FileLoggerSink(logger, null, new LoggerLevelMgr(), log));

            logger.Log(StandardLoggerLevel.ERROR, "first");

            string[] lines = File.ReadAllLines(log);
            File.Delete(log);
            Assert.StartsWith("FILE LOG: " + log + "; ", lines[0]);
            Assert.Equal("first", lines[2]);
        }

        /// <summary>Logs "line 1" to "line 4" to a file rotated at every write.</summary>
        private static string LogToSizeRotatedFile(int numToRetain)
        {
            string dir = ConfigReaderTests.TempDir();
            // MaxSize 1 makes every written file too large, so each write after the first rotates.
            string config = ConfigReaderTests.WriteConfig(Path.Combine(dir, "size.config"),
                "<add key=\"Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation.Enabled\" value=\"true\" />" +
                "<add key=\"Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation.RotationType\" value=\"SIZE_BASED\" />" +
                "<add key=\"Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation.MaxSize\" value=\"1\" />" +
                "<add key=\"Aldetix.CodeLibrary.Utils.Logger.FileLoggerSink.LogRotation.NumToRetain\" value=\"" + numToRetain + "\" />");
            string log = Path.Combine(dir, "size.log");
            Logger.Logger logger = new Logger.Logger();
            logger.RegisterSink(new FileLoggerSink(logger, new FileConfigProvider(config), new LoggerLevelMgr(), log));

            // Four writes: older lines move to numbered files, and files beyond NumToRetain are
            // dropped.
            for (int i = 1; i <= 4; i++)
            {
                logger.Log(StandardLoggerLevel.ERROR, "line ", i);
            }
            return log;
        }

        [Fact]
        public void FileLoggerSink_RotatesBySize_KeepingNumToRetainFiles()
        {
            string log = LogToSizeRotatedFile(2);
            string dir = Path.GetDirectoryName(log);

            Assert.Equal(new[] { "size.log", "size.log.001", "size.log.002" },
                Directory.GetFiles(dir, "size.log*").Select(Path.GetFileName).OrderBy(n => n));
            Assert.EndsWith("line 4", File.ReadAllText(log).Trim());
            Assert.EndsWith("line 3", File.ReadAllText(log + ".001").Trim());
            Assert.EndsWith("line 2", File.ReadAllText(log + ".002").Trim());

            // With 0 to retain, the current file still ends with the last line.
            Assert.EndsWith("line 4", File.ReadAllText(LogToSizeRotatedFile(0)).Trim());
        }

        [Fact]
        public void MemoryLoggerSink_KeepsNumberedLines_AndTellsOfChanges()
        {
            Logger.Logger logger = new Logger.Logger();
            MemoryLoggerSink sink = new MemoryLoggerSink(logger, null, new LoggerLevelMgr(), "memory");
            logger.RegisterSink(sink);
            int changes = 0;
            // LogChanged fires once per written line.
            sink.LogChanged += (s, e) => changes++;
            int before = sink.CurLine;

            logger.Log(StandardLoggerLevel.ERROR, "first");
            logger.Log(StandardLoggerLevel.ERROR, "second");

            Assert.Equal(before + 2, sink.CurLine);
            Assert.Equal(2, changes);
            Assert.Equal(new[] { "first", "second" }, sink.RetrieveLogLines(before + 1, before + 3).Values.Select(Body));
            // The keys are the line numbers.
            Assert.Equal(new[] { before + 2 }, sink.RetrieveLogLines(before + 2, before + 3).Keys);

            // Reset empties the stored lines, but the numbering continues: the next line is before
            // + 3.
            sink.Reset();
            Assert.Empty(sink.RetrieveLogLines(before + 1, before + 3));
            logger.Log(StandardLoggerLevel.ERROR, "third");
            Assert.Equal("third", Body(sink.RetrieveLogLines(before + 3, before + 4)[before + 3]));
        }

        [Fact]
        public void MemoryLoggerSink_PastItsLimit_DropsTheOldestLines()
        {
            Logger.Logger logger = new Logger.Logger();
            MemoryLoggerSink sink = new MemoryLoggerSink(logger, null, new LoggerLevelMgr(), "memory");
            logger.RegisterSink(sink);

            // 1003 lines overrun the sink's limit.
            for (int i = 0; i < 1003; i++)
            {
                logger.Log(StandardLoggerLevel.ERROR, "line ", i);
            }

            int cur = sink.CurLine;
            // Only the newest 1001 line numbers remain, from cur - 1000 through cur.
            Assert.Equal(Enumerable.Range(cur - 1000, 1001), sink.RetrieveLogLines(0, cur + 1).Keys.OrderBy(k => k));
        }

        /// <summary>A logger that keeps a weak reference to each thread context it makes.</summary>
        private class TrackingLogger : Logger.Logger
        {
            public readonly System.Collections.Generic.List<WeakReference> Contexts = new System.Collections.Generic.List<WeakReference>();

            /// <summary>
            /// Called for each thread that logs; the weak reference shows whether the logger still
            /// holds that context.
            /// </summary>
            public override ThreadContext CreateThreadContext
            {
                get
                {
                    ThreadContext context = new ThreadContext();
                    Contexts.Add(new WeakReference(context));
                    return context;
                }
            }
        }

        [Fact]
        public void Logger_LetsGoOfTheContextsOfEndedThreads()
        {
            TrackingLogger logger = new TrackingLogger();
            // The thread has ended before the next log call is made.
            System.Threading.Thread thread = new System.Threading.Thread(() => logger.Log(StandardLoggerLevel.ERROR, "from a short-lived thread"));
            thread.Start();
            thread.Join();

            logger.Log(StandardLoggerLevel.ERROR, "from this thread");
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // After a log call from another thread and a full collection, the ended thread's
            // context must no longer be held.
            Assert.False(logger.Contexts[0].IsAlive);
        }

        [Fact]
        public void WindowsEventLoggerSink_WritesToTheEventLog_AndRefusesBadArguments()
        {
            // Under Mono this variable sends event log entries to a local folder, so the test
            // needs no system event log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + ConfigReaderTests.TempDir());
            Logger.Logger logger = new Logger.Logger();
            // The argument holds the source name and the log name, separated by a comma.
            logger.RegisterSink(new WindowsEventLoggerSink(logger, null, new LoggerLevelMgr(), "AldetixTests, AldetixTestLog"));

            logger.Log(StandardLoggerLevel.ERROR, "event line");

            EventLogEntry entry = new EventLog("AldetixTestLog").Entries.Cast<EventLogEntry>().Single();
            Assert.Equal("event line", Body(entry.Message));
            Assert.Equal("AldetixTests", entry.Source);
            // An argument with no log name throws.
            Assert.Throws<LoggerException>(() => new WindowsEventLoggerSink(logger, null, new LoggerLevelMgr(), "only-a-source"));
        }

        /// <summary>A caller's helper for the test assembly's own logger.</summary>
        private class TestsLogger : LoggerSingletonHelper
        {
            /// <summary>
            /// Provider used instead of the base one; null keeps the base choice.
            /// </summary>
            private readonly IConfigReaderProvider _standard;

            public TestsLogger(IConfigReaderProvider standard = null) : base(typeof(LoggingTests).Assembly)
            {
                _standard = standard;
            }

            protected override IConfigReaderProvider SpecificAspNetConfigProvider
            {
                get { return _standard ?? base.SpecificAspNetConfigProvider; }
            }
        }

        [Fact]
        public void LoggerSingletonHelper_MakesOneLogger_AndHoldersLogThroughIt()
        {
            TestsLogger helper = new TestsLogger();
            // Without an override, the helper reads the test application's settings through the
            // ASP.NET provider.
            Assert.IsType<AspNetStdReaderProvider>(helper.GetConfigReaderProvider());
            StandardLogger logger = helper.GetLogger();
            // Repeated calls return the same logger.
            Assert.Same(logger, helper.GetLogger());
            MemoryLoggerSink sink = (MemoryLoggerSink)logger.Sinks.Single();
            int before = sink.CurLine;

            helper.info("info");
            // debug writes at INFO TRACE, which this configuration filters out.
            helper.debug("debug is INFO TRACE");
            helper.fatal("fatal");
            // A holder given the helper logs through it, while one built without a helper logs
            // nothing.
            new LoggerHolder(helper).msg("holder");
            new LoggerHolder().error("no logger: nothing");

            Assert.Equal(new[] { "info", "fatal", "holder" }, LinesSince(sink, before).Select(Body));
        }

        [Fact]
        public void LoggerSingletonHelper_ChoosesTheExternalProvider_WhenSetOrUnreadable()
        {
            string dir = ConfigReaderTests.TempDir();
            string external = ConfigReaderTests.WriteConfig(Path.Combine(dir, "external.config"),
                "<add key=\"Aldetix.CodeLibrary.Utils.LoggingSingletonHelper.useExternalConfig\" value=\"true\" />");
            // A config with no settings at all also leads to the web part provider.
            string silent = ConfigReaderTests.WriteConfig(Path.Combine(dir, "silent.config"), "");

            Assert.IsType<SPWebPartConfigReaderProvider>(new TestsLogger(new FileConfigProvider(external)).GetConfigReaderProvider());
            Assert.IsType<SPWebPartConfigReaderProvider>(new TestsLogger(new FileConfigProvider(silent)).GetConfigReaderProvider());
        }
    }
}
