using System;
using System.Threading;
using Aldetix.CodeLibrary.Utils;

namespace Aldetix.CodeLibrary.Utils.Threading
{
    ///<summary>
    /// Called when a thread has completed.
    ///</summary>
    public delegate void ThreadCompleteHandler(IThread thread, object context);

    /// <summary>
    /// Defines the minimum API for threads.
    /// </summary>
    public interface IThread
    {
        Exception LastException { get; }
        Thread Thread { get; }
        bool StopRequested { get; set; }
        /// <summary>
        /// Settable from outside so the runner can mark the thread as inited.
        /// </summary>
        Global.THREAD_STATE State { get; set; }
        Guid ThreadID { get; }
        string ThreadName { get; }
        bool NotStarted { get; }

        /// <summary>
        /// This method will be used by TAS to start a new thread instance.
        /// The async thread operation in 'pseudocode' should be as follows:
        /// 
        /// Start()
        /// while (true) {
        ///  if(stopRequest)
        ///      break;
        ///  if (thread state is not inited)
        ///  {
        ///      OnThreadStart()
        ///      thread state is inited;
        ///  }
        ///  ProcessNext()
        /// };
        /// OnThreadStop()
        /// </summary>
        void Start(ThreadStartArgs args);
        /// <summary>
        /// The timeout is the longest wait for the thread to stop.
        /// </summary>
        void Stop(int maxStopTimeout);
        void Kill();
    }
}
