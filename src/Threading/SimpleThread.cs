using System;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using Aldetix.CodeLibrary.Utils.Logger;

namespace Aldetix.CodeLibrary.Utils.Threading
{
    /// <summary>
    /// This simple class allows one to spin-up a thread in very few statements.  This
    /// assumes that the developer does not really need threads with priorities, statistics
    /// and other basic profiling - this is the classic delegation technique
    /// </summary>
    public class SimpleThread : BaseThread
    {
        /// <summary>
        /// Simple delegate corresponding to the handler function that is to be called when the
        /// SimpleThread Run()s
        /// </summary>
        public delegate void ThreadMethod(SimpleThread self);

        private ThreadMethod _handler = null;
        private Object _parameter = null;
        private bool _keepRunning = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="threadName">Identifies the name of the thread.  Supply the empty string if you do not wish to provide a threadName for logging purposes...</param>
        /// <param name="logger">Points to a valid Logger interface.  Log callback will be set immediately upon construction.  Supply Null if you do not wish to use logging.</param>
        /// <param name="threadMethod">Points to the SimpleThread.ThreadMethod that will be Run by this thread.</param>
        protected SimpleThread(string threadName, Logger.Logger logger, ThreadMethod threadMethod)
            : base(threadName, logger)
        {
            _handler = threadMethod;
        }
        /// <summary>
        /// Returns the underlying handler being managed
        /// </summary>
        public ThreadMethod Handler
        {
            get
            {
                return this._handler;
            }
        }
        /// <summary>
        /// Returns the underlying <b>context</b> passed in when the thread was started
        /// </summary>
        public Object Parameter
        {
            get
            {
                return _parameter;
            }
        }
        /// <summary>
        /// Gets/Sets whether or not the given instance of the SimpleThread should be restarted (ie. not torn down) 
        /// after the ThreadMethod delegate is invoked by this.  Default is false, meaning that this object
        /// is "dead" when the ThreadMethod delegate returns.
        /// </summary>
        public bool KeepRunning
        {
            get
            {
                return _keepRunning;
            }
            set
            {
                _keepRunning = value;
            }
        }

        /// <summary>
        /// Stores the parameter supplied when this thread was started.
        /// </summary>
        /// <param name="parameter"> Supplies an object object reference when this thread was started.</param>
        protected override void threadInit(Object parameter)
        {
            // The parameter is kept so the handler can read it through Parameter.
            _parameter = parameter;
        }

        /// <summary>
        /// This is called one time when the thread starts.  THIS parent implementation
        /// calls the appropriate delegate
        /// object.
        /// </summary>
        protected override void threadRunOneLoop()
        {
            // KeepRunning is reset before every call. The handler must set it to true on each pass
            // to get another loop. Otherwise the thread stops after this call.
            this.KeepRunning = false;
            log(StandardLoggerLevel.INFO_LOW, "Firing: ", this.ThreadName);
            // The handler runs on this thread with the instance as its argument. A null handler
            // throws here.
            Handler(this);
            if (!this.KeepRunning)
            {
                StopRequested = true;
            }
        }

        /// <summary>
        /// Given an already created Logger object and a delegate of type ThreadMethod,
        /// fire that delegate on a separate thread.  No reference is returned,
        /// preventing pollution of the local thread attempting to use this
        /// method.
        /// </summary>
        /// <param name="logger">Logger object</param>
        /// <param name="arguments">Thread startup arguments</param>
        /// <param name="threadMethod">ThreadMethod delegate</param>
        public static void RunThreadMethod(Logger.Logger logger, ThreadStartArgs arguments, ThreadMethod threadMethod)
        {
            // The constructor is protected, so these static methods are how code outside the class
            // runs a delegate. The instance is not returned, so the caller cannot stop or query
            // the thread afterwards.
            SimpleThread st = new SimpleThread("SimpleThread", logger, threadMethod);
            st.Start(arguments);
        }
        /// <summary>
        /// Fires the specified ThreadMethod in a separate thread after creating a SimpleThread
        /// object represented by the supplied Logger.
        /// </summary>
        /// <param name="logger">Logger object</param>
        /// <param name="threadMethod">ThreadMethod delegate</param>
        public static void RunThreadMethod(Logger.Logger logger, ThreadMethod threadMethod)
        {
            SimpleThread st = new SimpleThread("SimpleThread", logger, threadMethod);
            // The thread starts with null arguments, so the delegate has no start parameter.
            st.Start(null);
        }
    }
}
