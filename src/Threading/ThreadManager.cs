using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Aldetix.CodeLibrary.Utils.Logger;

namespace Aldetix.CodeLibrary.Utils.Threading
{
    /// <summary>
    /// This class facilitates heirarchical management of multiple threads.  This class
    /// models itself so that the children (threads managed here) can stand-alone should
    /// the main program go down.
    /// </summary>
    public class ThreadManager
    {
        /// <summary>
        /// Group these objects together in a state object
        /// </summary>
        internal class ManagedThreadState
        {
            /// <summary>
            /// Contains the shared Logger reference
            /// </summary>
            private Logger.Logger _logger;
            /// <summary>
            /// Contains the thread results collection
            /// </summary>
            private ICollection<IThread> _threadResults;
            /// <summary>
            /// Contains the thread results collection synchronization object
            /// </summary>
            private object _threadResultsLock;
            /// <summary>
            /// Contains the maximum number of milliseconds that a thread can run before
            /// it should consider itself timed out.
            /// </summary>
            private int _maxTimeout;
            /// <summary>
            /// Contains the shared thread count members
            /// </summary>
            private int _numThreads;
            /// <summary>
            /// Constructor
            /// </summary>
            public ManagedThreadState(Logger.Logger logger, ICollection<IThread> threadResults,
                                      object threadResultsLock, int maxTimeout)
            {
                // The counter starts at zero. StopAll raises it once for each stopping thread it
                // launches.
                _logger = logger;
                _threadResults = threadResults;
                _threadResultsLock = threadResultsLock;
                _maxTimeout = maxTimeout;
            }
            /// <summary>
            /// Returns the reference to the shared Logger
            /// </summary>
            public Logger.Logger Logger
            {
                get { return _logger; }
            }
            /// <summary>
            /// Returns the reference to the list of results
            /// </summary>
            public ICollection<IThread> ThreadResults
            {
                get { return _threadResults; }
            }
            /// <summary>
            /// Returns the reference to the list of results synchronization object
            /// </summary>
            public object ThreadResultsLock
            {
                get { return _threadResultsLock; }
            }
            /// <summary>
            /// Thread safe accessor for the number of threads member
            /// </summary>
            public int NumThreads
            {
                get
                {
                    int n = 0;
                    // The count shares the results lock, so reads and writes of it are serialized
                    // with additions to the results.
                    lock (_threadResultsLock)
                    {
                        n = _numThreads;
                    }
                    return n;
                }
                set
                {
                    lock (_threadResultsLock)
                    {
                        _numThreads = value;
                    }
                }
            }
            /// <summary>
            /// Retrieves the maximum number of milliseconds that a thread can run before
            /// it should consider itself timed out.
            /// </summary>
            public int MaxTimeout
            {
                get { return _maxTimeout; }
            }
        }

        /// <summary>
        /// Contains immediate members to ease programming
        /// </summary>
        internal abstract class BaseManagedThread : BaseThread
        {
            /// <summary>
            /// Contains the shared ManagedThreadState
            /// </summary>
            protected ManagedThreadState _mts;
            /// <summary>
            /// Contains the managed thread to operate on
            /// </summary>
            protected IThread _managedThread;
            /// <summary>
            /// Constructor
            /// </summary>
            public BaseManagedThread(ManagedThreadState mts, IThread managedThread, string threadName)
                : base(threadName, mts.Logger)
            {
                _mts = mts;
                _managedThread = managedThread;
                // The thread starts inside the base constructor. A derived class must not rely on
                // its own constructor body having run before threadRunOneLoop.
                this.autoStart();
            }
            /// <summary>
            /// Called to handle when exceptions occurred when the runaway thread was stopping
            /// </summary>
            private void CompleteHandler(IThread thread, object context)
            {
                try
                {
                    // The context is the managed thread being stopped, as passed in autoStart, not
                    // the stopping thread itself.
                    IThread managedThread = context as IThread;
                    // Only a thread that ended with an exception is recorded. A clean stop adds
                    // nothing to the results.
                    if (managedThread != null && managedThread.LastException != null)
                    {
                        lock (_mts.ThreadResultsLock)
                        {
                            _mts.ThreadResults.Add(managedThread);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_mts.Logger != null)
                    {
                        _mts.Logger.CurrentThreadContext.CurrentFrame = Utils.Global.GetCallingStackFrame();
                        _mts.Logger.Log(StandardLoggerLevel.ERROR_HIGH, "Problem occurred when thread ",
                                        thread, " completed: ", ex);
                    }
                }
                finally
                {
                    // The decrement sits in finally so that every path lowers the count. StopAll's
                    // wait loop ends only when this count reaches zero. Its read and write are one
                    // step under the results lock, so two threads completing at once both count.
                    lock (_mts.ThreadResultsLock)
                    {
                        _mts.NumThreads--;
                    }
                }
            }
            private void autoStart()
            {
                try
                {
                    if (_mts.Logger != null)
                    {
                        _mts.Logger.CurrentThreadContext.CurrentFrame = Utils.Global.GetCallingStackFrame();
                        _mts.Logger.Log(StandardLoggerLevel.INFO_TRACE, "Auto-starting thread ", _managedThread, "; ",
                                        _mts.NumThreads, " thread(s) are currently registered");
                    }
                    // CompleteHandler runs when the stopping thread finishes, with the managed
                    // thread as its context. The same timeout limits the start.
                    ThreadStartArgs args = new ThreadStartArgs(this.CompleteHandler, _managedThread);
                    args.MaxStartTimeout = _mts.MaxTimeout;
                    this.Start(args);
                }
                catch (Exception ex)
                {
                    // If starting fails, no completion callback will come, so the handler is
                    // called here. That keeps the count from staying raised forever.
                    this.CompleteHandler(this, _managedThread);
                    if (_mts.Logger != null)
                    {
                        _mts.Logger.CurrentThreadContext.CurrentFrame = Utils.Global.GetCallingStackFrame();
                        _mts.Logger.Log(StandardLoggerLevel.ERROR_HIGH, "Problem occurred when autoStarting thread ",
                                        _managedThread, ": ", ex);
                    }
                }
            }
        }
        private class StoppingThread : BaseManagedThread
        {
            /// <summary>
            /// Constructor.  Immediately starts the thread.
            /// </summary>
            public StoppingThread(ManagedThreadState mts, IThread managedThread)
                : base(mts, managedThread, "Internal ALDETIX Threading Package Stop Thread")
            {
            }
            /// <summary>
            /// Stop the managed thread
            /// </summary>
            protected override void threadRunOneLoop()
            {
                // StopRequested is set first so that this helper runs a single loop. It then
                // blocks in Stop for at most MaxTimeout milliseconds.
                this.StopRequested = true;
                _managedThread.Stop(_mts.MaxTimeout);
            }
        }

        /// <summary>
        /// Contains the list of managed threads
        /// </summary>
        protected ICollection<IThread> _managedThreads = null;
        /// <summary>
        /// Contains the logger object used w/in
        /// </summary>
        private Logger.Logger _logger = null;
        /// <summary>
        /// Contains the synchronization object between all threads in this list
        /// </summary>
        protected object _managedThreadsLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public ThreadManager(Logger.Logger logger)
        {
            _logger = logger;
            _managedThreads = new List<IThread>();
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public ThreadManager(ICollection<IThread> managedThreads, Logger.Logger logger)
        {
            // The supplied collection is used as is and not copied. Code that still holds it must
            // not change it outside OperateOnManagedThreads.
            _managedThreads = managedThreads;
            _logger = logger;
        }
        /// <summary>
        /// Return the underlying list of managed threads
        /// </summary>
        public ICollection<IThread> ManagedThreads
        {
            get
            {
                return _managedThreads;
            }
        }
        /// <summary>
        /// Operate on the internal collection of threads.
        /// </summary>
        public void OperateOnManagedThreads(ManagedThreadsOperation op)
        {
            // The operation runs while the lock is held, so all other members wait until it
            // returns. Calls back into this manager from the same thread do not deadlock, because
            // C# locks are reentrant.
            lock (_managedThreadsLock)
            {
                op(_managedThreads);
            }
        }
        /// <summary>
        /// Searches for a thread by the specified ID
        /// </summary>
        /// <param name="threadID">The ID of the thread to return</param>
        public virtual IThread Find(Guid threadID)
        {
            lock (_managedThreadsLock)
            {
                IEnumerator<IThread> it = _managedThreads.GetEnumerator();
                while (it.MoveNext())
                {
                    if (it.Current.ThreadID.Equals(threadID))
                    {
                        return it.Current;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Searches for a thread by the specified named reference
        /// </summary>
        /// <param name="threadName">The name of the thread to return</param>
        public virtual IThread Find(string threadName)
        {
            lock (_managedThreadsLock)
            {
                IEnumerator<IThread> it = _managedThreads.GetEnumerator();
                while (it.MoveNext())
                {
                    // Unnamed threads are skipped, so Equals is never called on a null name. A
                    // null threadName never matches.
                    if (string.IsNullOrEmpty(it.Current.ThreadName))
                    {
                        continue;
                    }

                    if (it.Current.ThreadName.Equals(threadName))
                    {
                        return it.Current;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Healpful wrapper that allows the implementer to simply provide a IThread reference.
        /// </summary>
        /// <param name="thread">The thread to find (by ID).</param>
        public virtual IThread Find(IThread thread)
        {
            // The thread is matched by ID only. A null thread throws NullReferenceException.
            return this.Find(thread.ThreadID);
        }

        /// <summary>
        /// This is a thread safe version of the call to retrieve the managed threads
        /// </summary>
        public virtual IThread[] CopyManagedThreads()
        {
            lock (_managedThreadsLock)
            {
                IThread[] arr = new IThread[_managedThreads.Count];
                _managedThreads.CopyTo(arr, 0);
                return arr;
            }
        }
        /// <summary>
        /// Insert the thread into this collection.  No checks are performed, no thread is started, anything
        /// goes.
        /// </summary>
        /// <param name="thread">The thread to add to this list</param>
        public virtual void Add(IThread thread)
        {
            lock (_managedThreadsLock)
            {
                _managedThreads.Add(thread);
            }
        }
        /// <summary>
        /// Remove the thread from this collection.  Nothing else is performed.
        /// </summary>
        /// <param name="thread">The thread to remove from the current collection</param>
        /// <returns>whether or not the thread was removed</returns>
        public virtual bool Remove(IThread thread)
        {
            bool bRetVal;
            lock (_managedThreadsLock)
            {
                bRetVal = _managedThreads.Remove(thread);
            }
            return bRetVal;
        }
        /// <summary>
        /// This method stops all registered threads
        /// </summary>
        /// <param name="maxTimeout">The maximum amount of milliseconds to wait before
        /// considering a thread "lost" in operating system limbo.</param>
        /// <returns>all threads that have caused exceptions when they were stopped</returns>
        public virtual ICollection<IThread> StopAll(int maxTimeout)
        {
            ICollection<IThread> badThreads = new List<IThread>();
            ManagedThreadState mts = new ManagedThreadState(_logger, badThreads, new object(), maxTimeout);
            // The stops work on a snapshot, so the manager's lock is not held while threads are
            // stopped. Threads added meanwhile are not stopped.
            IThread[] managedThreads = this.CopyManagedThreads();
            foreach (IThread managedThread in managedThreads)
            {
                bool bNumThreadsIncreased = false;

                try
                {
                    // Threads already stopped are skipped and do not count toward the wait.
                    if (managedThread.State != Global.THREAD_STATE.STOPPED)
                    {
                        // The count is raised before the stopping thread is constructed, because
                        // construction starts it. Its completion may lower the count at once, and
                        // counting afterwards could let the wait loop end early.
                        lock (mts.ThreadResultsLock)
                        {
                            mts.NumThreads++;
                        }
                        bNumThreadsIncreased = true;
                        StoppingThread st = new StoppingThread(mts, managedThread);
                    }
                }
                catch (Exception e)
                {
                    // The count is lowered only if this pass raised it, so a failure in the state
                    // check leaves the count unchanged.
                    if (bNumThreadsIncreased)
                    {
                        lock (mts.ThreadResultsLock)
                        {
                            mts.NumThreads--;
                        }
                    }
                    if (_logger != null)
                    {
                        _logger.CurrentThreadContext.CurrentFrame = Utils.Global.GetCallingStackFrame();
                        _logger.Log(StandardLoggerLevel.ERROR_HIGH, "Problem occurred when stopping thread ",
                                    managedThread, ": ", e);
                    }
                }
            }

            // The loop polls every 10 ms and has no overall deadline. It ends only when each
            // stopping thread has run its completion handler. With no running threads it returns
            // at once.
            while (mts.NumThreads > 0)
            {
                if (_logger != null)
                {
                    _logger.CurrentThreadContext.CurrentFrame = Utils.Global.GetCallingStackFrame();
                    _logger.Log(StandardLoggerLevel.TRACE_LOW, "Waiting for ", mts.NumThreads, " thread(s) to complete");
                }
                Global.SafeSleep(10);
            }
            // The list holds only threads that ended with an exception. An empty list means every
            // stop completed cleanly.
            return badThreads;
        }

        /// <summary>
        /// This method is called by OperateOnManagedThreads.
        /// </summary>
        /// <param name="managedThreads">The current list of underlying managed threads</param>
        public delegate void ManagedThreadsOperation(ICollection<IThread> managedThreads);
    }
}
