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
    }
}
