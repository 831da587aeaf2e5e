/*
 * Minimal BaseThread subclass that counts its loop iterations and logs the running count at
 * INFO_TRACE on every loop.
 */
using Aldetix.CodeLibrary.Utils.Logger;

namespace Aldetix.CodeLibrary.Utils.Threading
{
    public class DummyThread : BaseThread
    {
        private int _threadLoopCount;

        public DummyThread()
            : base("Dummy Thread", null)
        {
        }

        public DummyThread(Logger.Logger logger)
            : base("Dummy Thread", logger)
        {
        }

        /// <summary>
        /// The start parameter is ignored, and the count restarts at 0 whenever init runs.
        /// </summary>
        protected override void threadInit(object parameter)
        {
            _threadLoopCount = 0;
        }

        protected override void threadRunOneLoop()
        {
            _threadLoopCount++;
            // On the third loop this writes "Fired loop 3".
            log(StandardLoggerLevel.INFO_TRACE, "Fired loop ", _threadLoopCount);
        }
    }
}
