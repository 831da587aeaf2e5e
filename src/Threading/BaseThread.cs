using System;
using System.Threading;
using System.Runtime.Remoting.Contexts;
using Aldetix.CodeLibrary.Utils.Logger;

namespace Aldetix.CodeLibrary.Utils.Threading
{
  /// <summary>
  /// Base for a worker thread that calls threadRunOneLoop until a stop is requested. Lifecycle runs
  /// STOPPED, STARTING, STARTED, STOPPING, STOPPED. Start and Stop block the caller until the
  /// worker reaches the next state or a timeout fires. State, the stop flag, the start handshake
  /// and the last exception are all guarded by _stateLock.
  /// </summary>
  public abstract class BaseThread : IThread
  {
    #region Private data
    private string _threadName;
    /// <summary>
    /// Identity for Equals and GetHashCode, fixed for the life of the object. ThreadName is not
    /// used for that.
    /// </summary>
    private Guid _threadID = Guid.NewGuid();
    private Logger.Logger _logger;
    /// <summary>
    /// Start clones the caller's args so later changes by the caller can't reach the running
    /// worker.
    /// </summary>
    private ThreadStartArgs _argsCopy;
    private object _stateLock = new object();
    private Exception _lastException;
    private Thread _thread;
    private bool _stopRequested;
    private Global.THREAD_STATE _state;
    /// <summary>
    /// Set by the worker once it has control, and polled by Start under _stateLock as a handshake.
    /// </summary>
    private bool _startSync;
    /// <summary>
    /// Set by the worker once threadInit has returned, so Start can tell a failed init from a
    /// thread that started and already ended.
    /// </summary>
    private bool _initialized;
    private int _threadLoopSleep;
    #endregion

    #region Other internal private methods
    /// <summary>
    ///   overrideable thread loop function which is called each time the thread loop runs
    /// </summary>
    /// <remarks>
    ///   in this call the thread is in the running
    /// </remarks>
    protected abstract void threadRunOneLoop();

    /// <summary>
    ///   convenience function to log things
    /// </summary>
    protected void log(Logger.LoggerLevel logLevel, params object[] items)
    {
      // Skips the stack walk when no logger is set or the level is filtered out.
      if ((_logger != null) && (_logger.ShouldLog(logLevel)))
      {
        // see if we need to set the calling frame
        if (_logger.CurrentThreadContext.CurrentFrame == null)
        {
          try
          {

            // Frame 1 is the direct caller of log, so the logger records the method that asked to
            // log. The frame is only set when none is set yet, so an outer frame already chosen is
            // kept.
            System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
            System.Diagnostics.StackFrame stackFrame = stackTrace.GetFrame(1);
            _logger.CurrentThreadContext.CurrentFrame = stackFrame;
          }
          catch
          {
          }
        }

        _logger.Log(logLevel, items);
      }
    }
    #endregion

    #region Constructors
    /// <summary>
    ///   construct a new BaseThread object
    /// </summary>
    /// <remarks>
    ///   threadName must be unique
    /// </remarks>
    protected BaseThread(string threadName, Logger.Logger logger)
    {
      // The object starts STOPPED, which is the only state from which Start proceeds. NONE falls
      // to the same default branch.
      _threadName = threadName;
      _logger = logger;
      _state = Global.THREAD_STATE.STOPPED;
      _threadLoopSleep = Global.DEFAULT_THREAD_LOOP_SLEEP;
    }
    #endregion

    #region IThread Members

    /// <summary>
    ///   returns user readable thread name
    /// </summary>
    /// <remarks>
    ///   use this as the thread name being returned
    /// </remarks>
    public virtual string ThreadDisplayName
    {
      get
      {
        if (!String.IsNullOrEmpty(ThreadName))
          return ThreadName + " (" + ThreadID + ")";
        else
          return "[none] (" + ThreadID + ")";
      }
    }

    /// <summary>
    ///   request a stop
    /// </summary>
    public virtual void RequestStop()
    {
      StopRequested = true;
    }

    /// <summary>
    ///   returns any exceptions that have occurred during thread run
    /// </summary>
    public Exception LastException
    {
      get { return _lastException; }
    }

    /// <summary>
    ///   sets the last exception
    /// </summary>
    /// <remarks>
    ///   if there is a previous exception, only set this exception IF force is true
    ///   if there is a not previous exception, set the exception regardless of force
    /// </remarks>
    protected void SetLastException(Exception exception, bool force)
    {
      lock (_stateLock)
      {
        // With force false the first error is kept, so a later failure during cleanup won't hide
        // the root cause. Start clears it with (null, true).
        if ((_lastException == null) || (force))
        {
          _lastException = exception;
        }
      }
    }

    /// <summary>
    ///   low-level thread which the system is using
    /// </summary>
    public System.Threading.Thread Thread
    {
      get { return _thread; }
    }

    /// <summary>
    ///   has a stop been requested?
    /// </summary>
    public bool StopRequested
    {
      get
      {
        bool stopRequested;

        lock (_stateLock)
        {
          stopRequested = _stopRequested;
        }

        return stopRequested;
      }

      set
      {
        lock (_stateLock)
        {
          _stopRequested = value;
        }
      }
    }

    /// <summary>
    ///   return the state of the thread
    /// </summary>
    public Global.THREAD_STATE State
    {
      get
      {
        Global.THREAD_STATE state;
        
        lock (_stateLock)
        {
          state = _state;
        }

        return state;
      }

      set
      {
        lock (_stateLock)
        {
          _state = value;
        }
      }
    }

    /// <summary>
    ///   get the unique thread id generated for this thread
    /// </summary>
    public Guid ThreadID
    {
      get { return _threadID; }
    }

    /// <summary>
    ///   get the thread name
    /// </summary>
    public string ThreadName
    {
      get
      {
        return _threadName;
      }
    }

    /// <summary>
    ///   returns true if the thread has not been started yet or is STOPPING
    /// </summary>
    public virtual bool NotStarted
    {
      get
      {
        Global.THREAD_STATE state = State;
        // STOPPING counts as not started even though the worker may still be alive.
        return ((state != Global.THREAD_STATE.STARTED) && (state != Global.THREAD_STATE.STARTING));
      }
    }

    /// <summary>
    ///   start a thread
    /// </summary>
    public virtual void Start(ThreadStartArgs args)
    {
      // synchronize and start thread
      string currentTask = "";
      // Set once the state allows a start, and stays true until every step succeeds. The finally
      // block then tears down the half-started thread and calls the user handler; a start refused
      // for the state leaves the running thread and its args alone.
      bool abort = false;
      try
      {
        currentTask = "check_sanity";
        Global.THREAD_STATE threadState = this.State;
        log(StandardLoggerLevel.TRACE_LOW, "Thread is currently ", threadState);
        switch (threadState)
        {
          case Global.THREAD_STATE.STARTED:
            throw new Exceptions.ThreadAlreadyStartedException(this, currentTask, "Thread is already STARTED; cannot restart");

          case Global.THREAD_STATE.STARTING:
            throw new Exceptions.ThreadStillStartingException(this, currentTask, "Thread is currently STARTING; cannot restart");

          case Global.THREAD_STATE.STOPPING:
            throw new Exceptions.ThreadNotStoppedException(this, currentTask, "Thread is currently STOPPING; cannot start");

          default:
            abort = true;

            // standardize our args
            if (args != null)
              _argsCopy = args.Clone() as ThreadStartArgs;
            else
              _argsCopy = new ThreadStartArgs();

            // STOPPED with a live Thread object means a previous run was never cleared. Starting
            // again would orphan that thread.
            if (_thread != null)
            {
              currentTask = "check_raw_ptr";
              throw new Exceptions.ThreadException(this, currentTask, "Invalid thread state: internal thread is not NULL (programming error)");
            }

            // reset our last exception
            SetLastException(null, true);

            // sync up
            _startSync = false;
            _initialized = false;
            // Clear before the thread exists, or a stop requested in an earlier run would end the
            // new loop at once.
            StopRequested = false;

            // start object
            currentTask = "create_thread";
            _thread = new Thread(threadEntry,
                                             _argsCopy.MaxStackSize);

            currentTask = "start_thread";
            // Set before the worker runs, so the wait below lasts until the worker leaves
            // STARTING (STARTED once init is done, or STOPPED if it failed).
            State = Global.THREAD_STATE.STARTING;
            _thread.Start(_argsCopy.Parameter);

            // now wait for thread to initialize (up to a certain limit)
            DateTime maxWaitTimeSyncStart = DateTime.Now.AddMilliseconds(Global.INTERNAL_WAIT_FOR_THREAD_START);

            // wait until thread has progressed one step in the main loop
            currentTask = "wait_thread_start_sync";
            Global.SafeSleep(1);
            bool startSync;
            lock (_stateLock)
            {
              startSync = _startSync;
            }
            // First wait: the worker only has to reach its first line, within the fixed
            // INTERNAL_WAIT_FOR_THREAD_START of 2500 ms.
            while (!startSync)
            {
              // check if we've timed out
              if (DateTime.Now.CompareTo(maxWaitTimeSyncStart) > 0)
              {
                throw new Exceptions.ThreadTimeoutException(this, currentTask, "Timeout expired waiting for thread to synchronize");
              }

              Global.SafeSleep(1);
              lock (_stateLock)
              {
                startSync = _startSync;
              }
            };

            log(StandardLoggerLevel.INFO_TRACE, "Thread ", ThreadDisplayName, " synchronized on start successfully");

            // wait for initialization to finish
            currentTask = "wait_thread_start_completed";
            // The args' timeout is kept between MIN and MAX. For example, args of 30000 give
            // max(min(30000, 60000), 2500) = 30000.
            DateTime maxWaitTimeToStart = DateTime.Now.AddMilliseconds(Math.Max(Math.Min(_argsCopy.MaxStartTimeout, Global.MAX_THREAD_START_TIMEOUT), Global.MIN_THREAD_START_TIMEOUT));

            Global.SafeSleep(1);
            threadState = this.State;
            while (threadState == Global.THREAD_STATE.STARTING)
            {
              // check if we've timed out
              if (DateTime.Now.CompareTo(maxWaitTimeToStart) > 0)
              {
                throw new Exceptions.ThreadTimeoutException(this, currentTask, "Timeout expired waiting for thread to complete starting");
              }

              Global.SafeSleep(10);
              threadState = this.State;
            };

            // A worker whose threadInit threw went from STARTING straight to STOPPED.
            lock (_stateLock)
            {
              if (!_initialized)
                throw new Exceptions.ThreadException(this, currentTask, "Thread failed to initialize");
            }

            log(StandardLoggerLevel.INFO_LOW, "Thread ", ThreadDisplayName, " started successfully");

            abort = false;
            break;
        }
      }
      catch (Exception e)
      {
        SetLastException(e, false);
        // Rethrown after it is recorded. The finally block below still runs the cleanup.
        throw;
      }
      finally
      {
        if (abort)
        {
          // we couldn't start up, so we're going to destroy everything
          log(StandardLoggerLevel.WARNING_HIGH, "Thread ", ThreadDisplayName, " had a problem starting and requires manual cleanup");

          // cleanup
          this.cleanupThread();

          // call user handler
          if (_argsCopy.Handler != null)
          {
            try
            {
              // This is the same Handler that threadTerm calls, so a failed start still gives the
              // user handler one call. Its exceptions are logged and swallowed so they don't
              // replace the start error.
              _argsCopy.Handler(this, _argsCopy.Context);
            }
            catch (Exception xx)
            {
              log(StandardLoggerLevel.ERROR_HIGH, "Thread ", ThreadDisplayName, " caught a problem from user handler (masking): ", xx);
            }
          }
        }
      }
    }

    /// <summary>
    ///   stop a thread
    /// </summary>
    /// <remarks>
    ///   call request stop; if thread hasn't stopped in this period, kill it
    /// </remarks>
    public virtual void Stop(int maxStopTimeout)
    {
      string currentTask = "";
      // The STOPPED branch clears this flag itself. Any exception leaves it true, and the finally
      // block then forces cleanup.
      bool abort = true;
      try
      {
        currentTask = "check_sanity";
        Global.THREAD_STATE threadState = this.State;
        log(StandardLoggerLevel.TRACE_LOW, "Thread is currently ", threadState);
        switch (threadState)
        {
          case Global.THREAD_STATE.STOPPED:
            if (_thread != null)
            {
              throw new Exceptions.ThreadException(this, currentTask, "Invalid thread state: internal thread is not NULL (programming error)");
            }

            abort = false;
            break;

          default:
            if (_thread == null)
            {
              currentTask = "check_raw_ptr";
              throw new Exceptions.ThreadException(this, currentTask, "Invalid thread state: internal thread is NULL (programming error)");
            }

            // request stop
            this.RequestStop();

            // literally interrupt thread
            try
            {
              // Wakes the worker out of a blocking Sleep, Wait or Join. Errors are ignored because
              // the stop flag alone still ends the loop.
              _thread.Interrupt();
            }
            catch { }

            currentTask = "wait_thread_stop";
            // Kept between the start-timeout constants, so any maxStopTimeout, even 0 from Kill,
            // waits at least 2500 ms and at most 60000 ms.
            DateTime maxWaitTimeToStop = DateTime.Now.AddMilliseconds(Math.Max(Math.Min(maxStopTimeout, Global.MAX_THREAD_START_TIMEOUT), Global.MIN_THREAD_START_TIMEOUT));

            Global.SafeSleep(1);
            threadState = this.State;
            while (threadState != Global.THREAD_STATE.STOPPED)
            {
              switch (threadState)
              {
                case Global.THREAD_STATE.STARTING:
                  log(StandardLoggerLevel.TRACE_TRACE, "Thread ", ThreadDisplayName, " not started...");
                  break;

                case Global.THREAD_STATE.STARTED:
                  log(StandardLoggerLevel.TRACE_TRACE, "Thread ", ThreadDisplayName, " still running...");
                  break;

                case Global.THREAD_STATE.STOPPING:
                  log(StandardLoggerLevel.TRACE_DETAILED_TRACE, "Thread ", ThreadDisplayName, " stopping...");
                  break;

                default:
                  throw new Exceptions.ThreadException(this, currentTask, "Unknown thread state " + threadState.ToString());
              }

              // check if we've timed out
              Global.SafeSleep(10);
              if (DateTime.Now.CompareTo(maxWaitTimeToStop) > 0)
              {
                throw new Exceptions.ThreadTimeoutException(this, currentTask, "Timeout expired waiting for thread to stop");
              }

              threadState = this.State;
            };

            log(StandardLoggerLevel.INFO_LOW, "Thread ", ThreadDisplayName, " stopped successfully");

            // Cleared only after the worker reports STOPPED. On timeout, cleanupThread handles the
            // still-live thread instead.
            _thread = null;
            abort = false;
            break;
        }
      }
      catch (Exception e)
      {
        SetLastException(e, false);
        throw;
      }
      finally
      {
        if (abort)
        {
          // we couldn't stop, so we're going to destroy everything
          log(StandardLoggerLevel.WARNING_HIGH, "Thread ", ThreadDisplayName, " had a problem stopping and requires manual cleanup");

          // cleanup
          this.cleanupThread();
        }
      }
    }

    /// <summary>
    ///   kill a thread
    /// </summary>
    public virtual void Kill()
    {
      try
      {
        // if the thread is already stopped, return
        if ((this.State == Global.THREAD_STATE.STOPPED) && (_thread == null))
          return;

        // if we're in here, the thread is probably hung, so we want to get rid of it
        this.Stop(0);
      }
      catch (Exception xx)
      {
        log(StandardLoggerLevel.ERROR_HIGH, "Thread ", ThreadDisplayName, " is dead but reported problems: ", xx);
      }
      finally
      {
        // no matter what, erase the thread anyways and set state to STOPPED
        _thread = null;
        // Forces STOPPED even if the worker is still running, so a later Start can pass its sanity
        // check.
        State = Global.THREAD_STATE.STOPPED;
      }
    }
    #endregion

    #region Overridable methods
    /// <summary>
    ///   clean up this thread after a kill
    /// </summary>
    protected virtual void cleanupThread()
    {
      try
      {
        // check to see if the internal thread is still alive
        if ((_thread != null) && (_thread.IsAlive))
        {
          // sleep here
          log(StandardLoggerLevel.WARNING_HIGH, "Thread ", ThreadDisplayName, " low-level object is still alive, waiting for 5 seconds");
          try
          {
            // Up to 5000 ms grace before Abort, so threadTerm gets a chance to run on its own.
            _thread.Join(5000);
          }
          catch { }

          // check if thread is still alive
          if ((_thread != null) && (_thread.IsAlive))
          {
            // since the thread is alive, try to clean it up
            log(StandardLoggerLevel.WARNING_HIGH, "Thread ", ThreadDisplayName, " low-level object did not terminate in 5 seconds, sending Abort command");
            try
            {
              // Thread.Abort raises ThreadAbortException in the worker. Any failure is recorded
              // but not rethrown.
              _thread.Abort();
            }
            catch (Exception xx)
            {
              SetLastException(xx, false);
              log(StandardLoggerLevel.WARNING_HIGH, "Thread ", ThreadDisplayName, " low-level threw error during Abort: ", xx.Message);
            }
          }
        }
      }
      catch (Exception xx)
      {
        SetLastException(xx, false);
        log(StandardLoggerLevel.ERROR_HIGH, "Thread ", ThreadDisplayName, " threw error during cleanup: ", xx.Message);
      }
      finally
      {
        // Always cleared, so the next Start doesn't fail the check for a leftover thread.
        _thread = null;
      }
    }

    /// <summary>
    ///   thread loop sleep
    /// </summary>
    public virtual int ThreadLoopSleep
    {
      get { return (_threadLoopSleep); }
      set { _threadLoopSleep = value; }
    }

    /// <summary>
    ///   entry point to thread
    /// </summary>
    private void threadEntry(object parameter)
    {
      // just call virtual entry
      // this part will eventually help for debugging since name will show up in debugger
      this.threadEntryOverridable(parameter);
    }

    /// <summary>
    ///   virtual entry method
    /// </summary>
    protected virtual void threadEntryOverridable(object parameter)
    {
      // start task counter for ourselves
      string currentTask = "";
      bool hadToAbortThread = false;

      // thread entry point
      try
      {
        // first signal to our caller that we've got control
        lock (_stateLock)
        {
          // Set before threadInit so Start's short 2500 ms handshake measures only that the thread
          // began. Init time counts against the longer start timeout.
          _startSync = true;
        }

        // initialize our thread
        currentTask = "initialize_thread";
        this.log(StandardLoggerLevel.TRACE_LOW, "Thread ", ThreadDisplayName, " about to initialize");
        this.threadInit(parameter);
        // Set after init succeeds, so an exception from here on makes the finally block still run
        // threadTerm. A failure inside threadInit skips threadTerm.
        hadToAbortThread = true;
        this.log(StandardLoggerLevel.TRACE_LOW, "Thread ", ThreadDisplayName, " initialized OK");

        // signal that the thread is ready to be used
        lock (_stateLock)
        {
          _initialized = true;
        }
        State = Global.THREAD_STATE.STARTED;

        // loop until we're told to stop
        int iterations = 0;
        // The flag is checked before the first run too, so a stop that arrives during init skips
        // the loop entirely.
        while (!StopRequested)
        {
          iterations++;
          currentTask = "loop_" + iterations;

          // run our one loop
          this.log(StandardLoggerLevel.TRACE_TRACE, "Thread ", ThreadDisplayName, " issuing loop ", iterations);
          this.threadRunOneLoop();

          // sleep the maximum amount of time for this loop
          // break early if the thread has been told to stop
          // you cannot sleep directly since the sleep method here is less accurate
          // than the one used in the interrupt function
          // instead sleep one short segment then check for interrupt
          if (StopRequested)
          {
            log(StandardLoggerLevel.INFO_TRACE, "Thread ", ThreadDisplayName, " detected STOP request");
          }
          else
          {
            // Values under 50 ms are raised to 50. The sleep is done in 50 ms slices so a stop
            // request is noticed within about 50 ms, not after the full default of 10000 ms.
            int sleepAmount = this.ThreadLoopSleep;
            if (sleepAmount < Global.MINIMUM_THREAD_LOOP_SLEEP)
              sleepAmount = Global.MINIMUM_THREAD_LOOP_SLEEP;

            DateTime maxwait = DateTime.Now.AddMilliseconds(sleepAmount);
            while ((!StopRequested) && (DateTime.Now.CompareTo(maxwait) < 0))
            {
              // sleep as little as possible
              Global.SafeSleep(Global.MINIMUM_THREAD_LOOP_SLEEP);
            }
          }
        }
        
        // signal that we are closing out
        log(StandardLoggerLevel.INFO_TRACE, "Thread ", ThreadDisplayName, " reacted to STOP request; now finalizing");
        currentTask = "finalizing";
        // Stop keeps waiting through STOPPING until STOPPED is set in the finally block.
        State = Global.THREAD_STATE.STOPPING;

        // final call to clean up the thread
        this.threadTerm();

        // we made it out here, so indicate all is well
        hadToAbortThread = false;
        this.log(StandardLoggerLevel.INFO_LOW, "Thread ", ThreadDisplayName, " completed normally");
      }
      catch (Exception e)
      {
        // Forced, so the worker's own error replaces any earlier one.
        SetLastException(e, true);
        log(StandardLoggerLevel.ERROR_HIGH, "Thread ", ThreadDisplayName, " reported error at ", currentTask,  ": ", e);
      }
      finally
      {
        if (hadToAbortThread)
        {
          // call term for thread
          // in case we bailed early
          try
          {
            this.threadTerm();
          }
          catch { }

          // give some error messages
          log(StandardLoggerLevel.WARNING_MEDIUM, "Thread ", ThreadDisplayName, " had to be terminated unusually");
        }

        // indicate we're a STOPPED state
        _thread = null;
        // Set last, after _thread is cleared, so a Stop waiting for STOPPED sees both cleared
        // together.
        State = Global.THREAD_STATE.STOPPED;
      }
    }

    /// <summary>
    ///   overrideable thread init routine
    /// </summary>
    /// <remarks>
    ///   in this call the thread is in the starting state
    /// </remarks>
    protected virtual void threadInit(object parameter)
    {
      // do nothing, just override
      log(StandardLoggerLevel.TRACE_LOW, "Thread ", ThreadDisplayName, " initialization invoked");
    }

    /// <summary>
    ///   called for thread shutdown
    /// </summary>
    /// <remarks>
    ///   in this call the thread is in the shutdown state
    /// </remarks>
    protected virtual void threadTerm()
    {
      // do nothing, just override
      log(StandardLoggerLevel.TRACE_LOW, "Thread ", ThreadDisplayName, " termination invoked");

      // call user handler
      if (_argsCopy.Handler != null)
      {
        // Exceptions from the handler are logged and swallowed, so they never skip the STOPPED
        // transition.
        try
        {
          _argsCopy.Handler(this, _argsCopy.Context);
        }
        catch (Exception xx)
        {
          log(StandardLoggerLevel.ERROR_HIGH, "Thread ", ThreadDisplayName, " caught a problem from user term handler (masking): ", xx);
        }
      }
    }
    #endregion

    #region Object overrides
    /// <summary>
    ///   equals function
    /// </summary>
    /// <remarks>
    ///   thread is only equals if it has the same id
    /// </remarks>
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      
      // Equal to any IThread with the same ThreadID, including another class.
      IThread otherThread = obj as IThread;
      if (otherThread == null) return false;

      return this.ThreadID.Equals(otherThread.ThreadID);
    }

    /// <summary>
    ///   hash code
    /// </summary>
    public override int GetHashCode()
    {
      return this.ThreadID.GetHashCode();
    }

    /// <summary>
    ///   format to string
    /// </summary>
    public override string ToString()
    {
      if (String.IsNullOrEmpty(ThreadName))
      {
        Type t = this.GetType();
        string ns = t.Namespace;
        if (!string.IsNullOrEmpty(ns))
        {
          return String.Format("{0}.{1}: {2}", ns, t.Name, this.ThreadID);
        }
        else
        {
          return String.Format("{0}: {1}", t.Name, this.ThreadID);
        }
      }
      else
      {
        return String.Format("{0}: {1}", this.ThreadName, this.ThreadID);
      }
    }

    #endregion
  }
}
