/*
 * Holds the settings for starting a thread: a completion handler, a context, a parameter, a stack
 * size and a start timeout. The longer constructors chain through shorter ones and add fields to
 * what those set. Clone copies every field through the copy constructor.
 */
using System;

namespace Aldetix.CodeLibrary.Utils.Threading
{
    public class ThreadStartArgs : ICloneable
    {
        #region Constructors

        public ThreadStartArgs()
        {
            return;
        }

        /// <summary>
        /// Copies references, not the objects behind them, so a clone shares its Handler, Context
        /// and Parameter with rhs; a null rhs throws NullReferenceException.
        /// </summary>
        public ThreadStartArgs(ThreadStartArgs rhs)
        {
            _handler = rhs.Handler;
            _context = rhs.Context;
            _maxStackSize = rhs.MaxStackSize;
            _maxStartTimeout = rhs.MaxStartTimeout;
            _parameter = rhs.Parameter;
        }

        public ThreadStartArgs(ThreadCompleteHandler handler)
        {
            _handler = handler;
            return;
        }

        /// <summary>
        /// Context also serves as Parameter until a longer constructor or the Parameter setter
        /// replaces it.
        /// </summary>
        public ThreadStartArgs(object context)
        {
            _context = context;
            _parameter = context;
            return;
        }

        public ThreadStartArgs(ThreadCompleteHandler handler, object context)
            : this(handler)
        {
            _context = context;
            _parameter = context;
            return;
        }

        public ThreadStartArgs(ThreadCompleteHandler handler, object context,
            object parameter)
            : this(handler, context)
        {
            // Replaces the Parameter that this(handler, context) just set to context.
            _parameter = parameter;
            return;
        }

        /// <summary>
        /// The only constructor that sets stack size and timeout; it stores both as given, with no
        /// range checks.
        /// </summary>
        public ThreadStartArgs(ThreadCompleteHandler handler, object context,
            int maxStackSize, int maxStartTimeout, object parameter)
            : this(handler, context)
        {
            _maxStackSize = maxStackSize;
            _maxStartTimeout = maxStartTimeout;
            _parameter = parameter;
            return;
        }

        #endregion // Constructors

        #region Public attributes, members and methods

        public ThreadCompleteHandler Handler
        {
            get { return (_handler); }
            set { _handler = value; }
        }

        public object Context
        {
            get { return (_context); }
            set { _context = value; }
        }

        public int MaxStackSize
        {
            get { return (_maxStackSize); }
            set { _maxStackSize = value; }
        }

        public int MaxStartTimeout
        {
            get { return (_maxStartTimeout); }
            set { _maxStartTimeout = value; }
        }

        public object Parameter
        {
            get { return (_parameter); }
            set { _parameter = value; }
        }

        public virtual object Clone()
        {
            return (new ThreadStartArgs(this));
        }

        #endregion // Public attributes, members and methods

        #region Private attributes and members

        private ThreadCompleteHandler _handler;
        private object _context;
        private int _maxStackSize;
        /// <summary>
        /// Every constructor keeps this default except the five-argument one and the copy
        /// constructor; MaxStackSize starts at 0.
        /// </summary>
        private int _maxStartTimeout = Global.DEFAULT_THREAD_START_TIMEOUT;
        private object _parameter;

        #endregion
    }
}
