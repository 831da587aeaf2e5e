using System;
using System.Linq;
using System.Reflection;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using Aldetix.CodeLibrary.Utils.Logger;

namespace Example
{
    /// <summary>
    /// Makes a logger from this program's app settings (prefix "Example", its assembly name),
    /// logs a few lines and prints what the memory sink kept.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            StandardLogger logger = StandardLogger.MakeStandardLogger(Assembly.GetEntryAssembly(), new AspNetStdReaderProvider());
            MemoryLoggerSink memory = logger.Sinks.OfType<MemoryLoggerSink>().First();

            logger.LogInfo_Low("Example started");
            logger.LogWarning_Medium("Disk space is getting low");
            logger.LogError_High("Could not open the input file");
            logger.LogTrace_Trace("Not written: TRACE volume is not configured");

            foreach (string line in memory.RetrieveLogLines(1, memory.CurLine + 1).Values)
            {
                Console.WriteLine(line);
            }
        }
    }
}
