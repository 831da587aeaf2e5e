/*
 * Tests the BaseThread lifecycle through TestThread, whose init delay, loop delay, hang and thrown
 * exceptions are set by its fields before Start. Each test starts a thread and waits for it,
 * either by polling with WaitFor or by the blocking Start and Stop calls. It then checks State,
 * LastException and the completion handler passed in ThreadStartArgs. Other tests cover
 * DummyThread logging into a memory sink, SimpleThread.RunThreadMethod running a delegate on its
 * own thread, and ThreadManager lookup, removal and StopAll. Only Hung is volatile, because the
 * test thread polls it while the worker thread writes it.
 */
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
        /// <summary>A caller's thread: init and each loop may take a while, fail, or end the thread.</summary>
        private class TestThread : BaseThread
        {
            public int InitMillis;
            public int LoopMillis;
            public int HangMillis;
            public volatile bool Hung;
            public bool OneLoop;
            public Exception InitFailure;
            public Exception Failure;
            public object Parameter;

            /// <summary>
            /// Sets the pause between loops to 50, so loops come round often and a stop request or
            /// failure shows up soon after it is set.
            /// </summary>
            public TestThread(string name) : base(name, null) { ThreadLoopSleep = 50; }

            protected override void threadInit(object parameter)
            {
                // Keeps the argument so a test can check that the third value of ThreadStartArgs
                // reaches init; with Start(null) nothing is checked here.
                Parameter = parameter;
                Thread.Sleep(InitMillis);
                if (InitFailure != null) throw InitFailure;
            }

            protected override void threadRunOneLoop()
            {
                Thread.Sleep(LoopMillis);
                // A hung loop: interrupts do not end it.
                Hung = HangMillis > 0;
                for (Stopwatch hung = Stopwatch.StartNew(); hung.ElapsedMilliseconds < HangMillis; ) Threading.Global.SafeSleep(10);
                if (Failure != null) throw Failure;
                // Lets a thread end on its own after its first loop without any Stop call, so a
                // test can wait for STOPPED.
                if (OneLoop) StopRequested = true;
            }
        }

        private const Threading.Global.THREAD_STATE STARTED = Threading.Global.THREAD_STATE.STARTED;
        private const Threading.Global.THREAD_STATE STOPPED = Threading.Global.THREAD_STATE.STOPPED;

        /// <summary>
        /// Polls the condition every 10 ms and fails the test once 5000 ms have passed without it
        /// becoming true.
        /// </summary>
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
            // Remembers the sink's current line, so only lines written by this thread are searched
            // below.
            int before = sink.CurLine;
            DummyThread thread = new DummyThread(logger);

            thread.Start(null);
            // Finding the loop message among the new lines proves that at least one loop ran
            // before Stop is called.
            WaitFor(() => LoggingTests.LinesSince(sink, before).Any(l => l.EndsWith(Environment.NewLine + "Fired loop 1")));
            thread.Stop(1000);

            Assert.Equal(STOPPED, thread.State);
        }
    
        [Fact]
        public void Start_ReturnsOnceStarted_AndAnImmediateStopEndsTheThread()
        {
            // Start returns STARTED even though init is still sleeping for 200; a Stop issued at
            // once must still end the thread without recording an exception.
            TestThread thread = new TestThread("slow start") { InitMillis = 200 };

            thread.Start(null);
            Assert.Equal(STARTED, thread.State);
            thread.Stop(1000);

            Assert.Equal(STOPPED, thread.State);
            Assert.Null(thread.LastException);
        }
    
        [Fact]
        public void Start_WaitsForASlowInit_WithTheDefaultStartTimeout()
        {
            // An init of 2800 must finish inside Start's default timeout without failing; OneLoop
            // then stops the thread by itself.
            TestThread thread = new TestThread("slow init") { InitMillis = 2800, OneLoop = true };

            thread.Start(null);
            WaitFor(() => thread.State == STOPPED);

            Assert.Null(thread.LastException);
        }

        [Fact]
        public void Start_WhenInitFails_ThrowsAndCallsTheHandlerOnce()
        {
            InvalidOperationException failure = new InvalidOperationException("no init");
            int calls = 0;
            TestThread thread = new TestThread("init fails") { InitFailure = failure };

            // The failure is wrapped in ThreadException when Start throws, while LastException
            // keeps the original exception and the completion handler runs exactly once.
            Assert.Throws<Threading.Exceptions.ThreadException>(() => thread.Start(new ThreadStartArgs((t, c) => calls++)));

            Assert.Same(failure, thread.LastException);
            Assert.Equal(1, calls);
            Assert.Equal(STOPPED, thread.State);
        }

        [Fact]
        public void Stop_OnAHungThread_TimesOutAfterTheMinimumWait()
        {
            TestThread thread = new TestThread("hung") { HangMillis = 4000 };
            thread.Start(null);
            WaitFor(() => thread.Hung);

            // Stop(0) can't outwait the 4000 hang, so it throws ThreadTimeoutException after its
            // minimum wait, and the Thread reference is cleared anyway.
            Assert.Throws<Threading.Exceptions.ThreadTimeoutException>(() => thread.Stop(0));
            Assert.Null(thread.Thread);
        }

        [Fact]
        public void BaseThread_RunsUntilStopped_ThenCallsTheCompletionHandler()
        {
            TestThread thread = new TestThread("worker");
            IThread seenThread = null;
            object seenContext = null;

            thread.Start(new ThreadStartArgs((t, c) => { seenThread = t; seenContext = c; }, "context", "parameter"));
            Assert.Equal("parameter", thread.Parameter);
            Assert.Null(seenThread);
            thread.Stop(1000);

            Assert.Equal(STOPPED, thread.State);
            Assert.Same(thread, seenThread);
            Assert.Equal("context", seenContext);
        }

        [Fact]
        public void BaseThread_StartWhileRunning_ThrowsAndLeavesTheThreadRunning()
        {
            int calls = 0;
            TestThread thread = new TestThread("twice");
            thread.Start(new ThreadStartArgs((t, c) => calls++));

            // A second Start on a running thread throws and records that exception, but the thread
            // keeps STARTED and the first handler is not called.
            Assert.Throws<Threading.Exceptions.ThreadAlreadyStartedException>(() => thread.Start(null));

            Assert.IsType<Threading.Exceptions.ThreadAlreadyStartedException>(thread.LastException);
            Assert.Equal(STARTED, thread.State);
            Assert.Equal(0, calls);
            thread.Stop(1000);
        }

        [Fact]
        public void BaseThread_FailingLoop_EndsWithLastException()
        {
            InvalidOperationException failure = new InvalidOperationException("broken");
            bool completed = false;
            TestThread thread = new TestThread("failing") { Failure = failure };

            // An exception from the loop ends the thread without any Stop call, and the completion
            // handler still runs.
            thread.Start(new ThreadStartArgs((t, c) => completed = true));
            WaitFor(() => thread.State == STOPPED);

            Assert.Same(failure, thread.LastException);
            Assert.True(completed);
        }

        [Fact]
        public void BaseThread_Kill_StopsARunningThread()
        {
            TestThread thread = new TestThread("killed");
            thread.Start(null);

            thread.Kill();

            Assert.Equal(STOPPED, thread.State);
            Assert.Null(thread.Thread);
            // A second Kill on an already stopped thread must not throw.
            thread.Kill();
        }

        [Fact]
        public void RunThreadMethod_RunsTheMethodOnceOnItsOwnThread()
        {
            ManualResetEvent done = new ManualResetEvent(false);
            SimpleThread seen = null;

            // The delegate receives the SimpleThread running it, which lets the test compare its
            // Thread with the caller's thread and see that Parameter is null.
            SimpleThread.RunThreadMethod(null, self => { seen = self; done.Set(); });

            Assert.True(done.WaitOne(5000));
            Assert.NotEqual(Thread.CurrentThread, seen.Thread);
            Assert.Null(seen.Parameter);
            WaitFor(() => seen.State == STOPPED);
        }

        [Fact]
        public void RunThreadMethod_WithArgs_LoopsWhileKeepRunning()
        {
            ManualResetEvent completed = new ManualResetEvent(false);
            object context = null, parameter = null;
            int calls = 0;

            SimpleThread.RunThreadMethod(null,
                new ThreadStartArgs((t, c) => { context = c; completed.Set(); }, "context", "parameter"),
                self =>
                {
                    parameter = self.Parameter;
                    self.ThreadLoopSleep = 50;
                    // KeepRunning goes true, true and then false on calls 1 to 3, so the method
                    // runs exactly three times before the completion handler fires.
                    self.KeepRunning = ++calls < 3;
                });

            Assert.True(completed.WaitOne(5000));
            Assert.Equal(3, calls);
            Assert.Equal("context", context);
            Assert.Equal("parameter", parameter);
        }

        [Fact]
        public void ThreadManager_FindsAndRemovesManagedThreads()
        {
            // The threads are never started, so the lookups below work on registration alone.
            ThreadManager manager = new ThreadManager(null);
            TestThread a = new TestThread("a"), b = new TestThread("b");
            manager.Add(a);
            manager.Add(b);

            // A thread can be found by ThreadID, by name or by instance; an unknown name or a
            // fresh Guid gives null.
            Assert.Same(b, manager.Find(b.ThreadID));
            Assert.Same(a, manager.Find("a"));
            Assert.Same(b, manager.Find((IThread)b));
            Assert.Null(manager.Find("c"));
            Assert.Null(manager.Find(Guid.NewGuid()));
            int count = 0;
            manager.OperateOnManagedThreads(threads => count = threads.Count);
            Assert.Equal(2, count);

            Assert.True(manager.Remove(a));
            // A second Remove of the same thread returns false, leaving b as the only managed
            // thread.
            Assert.False(manager.Remove(a));
            Assert.Same(b, manager.CopyManagedThreads().Single());
        }

        [Fact]
        public void ThreadManager_StopAll_StopsRunningThreads_AndReturnsThoseThatFailed()
        {
            ThreadManager manager = new ThreadManager(null);
            // sleeper's loop sleeps for 60000, so a 1000 wait can't end it normally, and idle is
            // never started.
            TestThread running = new TestThread("running"), sleeper = new TestThread("sleeper") { LoopMillis = 60000 }, idle = new TestThread("idle");
            running.Start(null);
            sleeper.Start(null);
            manager.Add(running);
            manager.Add(sleeper);
            manager.Add(idle);

            // Only sleeper is returned as failed; it is ended by interruption, which leaves
            // ThreadInterruptedException in LastException, and every thread, idle included, ends
            // STOPPED.
            IThread failed = manager.StopAll(1000).Single();

            Assert.Same(sleeper, failed);
            Assert.IsType<ThreadInterruptedException>(sleeper.LastException);
            Assert.All(new[] { running, sleeper, idle }, t => Assert.Equal(STOPPED, t.State));
        }
    }
}
