using System;
using System.IO;
using System.Linq;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using Aldetix.CodeLibrary.Utils.Logger;
using Xunit;

// Impersonation, the shared memory sink and the config caches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class LoggingTests
    {
        /// <summary>Lines the (process-wide) memory sink took after line number 'before'.</summary>
        internal static string[] LinesSince(MemoryLoggerSink sink, int before)
        {
            return sink.RetrieveLogLines(before + 1, sink.CurLine + 1).Values.ToArray();
        }

        internal static StandardLogger MemoryLogger(string prefix, out MemoryLoggerSink sink)
        {
            StandardLogger logger = StandardLogger.MakeStandardLogger(prefix, new AspNetStdReaderProvider());
            sink = (MemoryLoggerSink)logger.Sinks.Single();
            return logger;
        }

        [Fact]
        public void MakeStandardLogger_RegistersConfiguredSinks_AndEachReceivesTheLine()
        {
            File.Delete("/tmp/Aldetix.Tests.Job1.log");
            StandardLogger logger = StandardLogger.MakeStandardLogger("Job1", new AspNetStdReaderProvider());

            Assert.Equal(2, logger.Sinks.Count);
            FileLoggerSink file = Assert.IsType<FileLoggerSink>(logger.Sinks[0]);
            MemoryLoggerSink memory = Assert.IsType<MemoryLoggerSink>(logger.Sinks[1]);
            int before = memory.CurLine;

            logger.LogWarning_Medium("job one line");

            Assert.Contains("job one line", memory.RetrieveLogLines(before + 1, before + 2).Values.Single());
            Assert.Contains("job one line", File.ReadAllText(file.FileName));
        }

        [Fact]
        public void MakeStandardLogger_WithoutSinkCount_FallsBackToOneFileSink()
        {
            StandardLogger logger = StandardLogger.MakeStandardLogger("NoSuchPrefix", new AspNetStdReaderProvider());

            FileLoggerSink sink = Assert.IsType<FileLoggerSink>(logger.Sinks.Single());
            Assert.Equal(@"C:\NoSuchPrefix.log", sink.FileName);
        }

        [Fact]
        public void MakeStandardLogger_SinkWithEmptyArgs_Throws()
        {
            Assert.Throws<LoggerException>(() => StandardLogger.MakeStandardLogger("EmptyArgs", new AspNetStdReaderProvider()));
        }

        [Fact]
        public void StandardLogger_StartUpLine_WrittenAtInfoLowOnly()
        {
            MemoryLoggerSink sink = new MemoryLoggerSink(null, null, null, null);
            int before = sink.CurLine;

            MemoryLogger("Levels", out sink);
            string line = LinesSince(sink, before).Single();
            Assert.Contains(" I L ", line);
            Assert.EndsWith(Environment.NewLine + "Initialized logger based on config context of: Not implemented", line);

            before = sink.CurLine;
            MemoryLogger("Quiet", out sink);
            Assert.Empty(LinesSince(sink, before));
        }
    }
}
