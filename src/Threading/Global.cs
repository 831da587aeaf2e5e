using System;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Aldetix.CodeLibrary.Utils.Threading
{
  /// <summary>
  ///   various global constants and functions for the threads sub-namespace
  /// </summary>
  public static class Global
  {
    /// <summary>
    ///   enumeration describing the various states of a thread
    /// </summary>
    public enum THREAD_STATE : int
    {
      /// <summary>
      /// NONE is never assigned in BaseThread.
      /// </summary>
      NONE = 0,
      STARTING = 1,
      STARTED = 2,
      STOPPING = 3,
      STOPPED = 4
    }

    /// <summary>
    ///   performs a sleep operator which waits only for however long the thread wants and won't interrupt
    /// </summary>
    public static void SafeSleep(int millis)
    {
      try
      {
        // Every exception, including ThreadInterruptedException from Interrupt, is swallowed. A
        // caller sees only a shorter sleep, so it has to recheck StopRequested itself.
        System.Threading.Thread.Sleep(millis);
      }
      catch (System.Threading.ThreadAbortException)
      {
        // ignore
      }
      catch (Exception)
      {
        // any other exception
        // ignore
      }
    }

    /// <summary>
    ///   number of milliseconds to wait for a thread to start and give back synchronized state
    /// </summary>
    /// <remarks>
    ///   we have this fixed at a const because the calling function must timewait this amount (as well as any other work required)
    ///   so if this var was configurable then the calling thread might timeout while this thread keeps going
    /// </remarks>
    internal static readonly int INTERNAL_WAIT_FOR_THREAD_START = 2500;

    /// <summary>
    ///   default thread start timeout
    /// </summary>
    /// <remarks>
    ///   by default the maximum thread start time is 30 seconds
    /// </remarks>
    public static readonly int DEFAULT_THREAD_START_TIMEOUT = 30000;

    /// <summary>
    ///   maximum thread start timeout
    /// </summary>
    /// <remarks>
    ///   60 seconds
    /// </remarks>
    public static readonly int MAX_THREAD_START_TIMEOUT = 60000;

    /// <summary>
    ///   minimum thread start timeout
    /// </summary>
    /// <remarks>
    ///   since the thread needs to synchronize within this amount of time, it is always a minimum that we let it finish we starting
    /// </remarks>
    public static readonly int MIN_THREAD_START_TIMEOUT = INTERNAL_WAIT_FOR_THREAD_START;

    /// <summary>
    ///   default thread loop sleep
    /// </summary>
    /// <remarks>
    ///   by default we have a 10 second delay inside the thread loop
    /// </remarks>
    public static readonly int DEFAULT_THREAD_LOOP_SLEEP = 10000;

    /// <summary>
    ///   minimum thread loop sleep
    /// </summary>
    /// <remarks>
    ///   1/20th of a second
    /// </remarks>
    public static readonly int MINIMUM_THREAD_LOOP_SLEEP = 50;
  }
}
