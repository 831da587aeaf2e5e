using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Aldetix.CodeLibrary.Utils.Logger;
using Aldetix.CodeLibrary.Utils.Threading;
using Xunit;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class ThreadingTests
    {
        /// <summary>A caller's thread whose start-up takes a while.</summary>
        private class SlowStartThread : BaseThread
        {
            public SlowStartThread() : base("Slow start", null) { ThreadLoopSleep = 50; }

            protected override void threadInit(object parameter) { Thread.Sleep(200); }

            protected override void threadRunOneLoop() { }
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void DummyThread_LogsEachLoop_AndStopsWhenAsked()
        {
            MemoryLoggerSink sink;
            StandardLogger logger = LoggingTests.MemoryLogger("Threads", out sink);
            int before = sink.CurLine;
            DummyThread thread = new DummyThread(logger);

            thread.Start(null);
            WaitFor(() => LoggingTests.LinesSince(sink, before).Any(l => l.EndsWith(Environment.NewLine + "Fired loop 1")));
            thread.Stop(1000);

            Assert.Equal(Threading.Global.THREAD_STATE.STOPPED, thread.State);
        }
    
        [Fact]
        public void Start_ReturnsOnceStarted_AndAnImmediateStopEndsTheThread()
        {
            SlowStartThread thread = new SlowStartThread();

            thread.Start(null);
            Assert.Equal(Threading.Global.THREAD_STATE.STARTED, thread.State);
            thread.Stop(1000);

            Assert.Equal(Threading.Global.THREAD_STATE.STOPPED, thread.State);
            Assert.Null(thread.LastException);
        }
    }
}
