/*
 * Routes log messages from callers to a set of registered sinks, and builds one-line log text from
 * a level, a stack frame and any items. Logger keeps the sink list under a lock and gives each Log
 * call a copy, so sinks can be added or removed while other threads log; exceptions thrown by
 * sinks are swallowed. Each thread gets a ThreadContext holding a stack frame; it is created on
 * first use and reset at the end of every Log call. StandardLoggerLevel pairs an error level with
 * a volume level and offers ready-made pairs. Its BuildLogString uses the static stack helpers of
 * Logger to name the calling method and source line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    /// <summary>
    /// Its three constructors pass the message and inner exception straight to ApplicationException
    /// and add nothing of their own.
    /// </summary>
    public class LoggerException : ApplicationException
    {
        public LoggerException()
        { }

        public LoggerException(String message)
            : base(message)
        { }

        public LoggerException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }

    /// <summary>
    /// Has no members, so BuildLogString casts it to StandardLoggerLevel to read anything and
    /// writes "? ?" for any other kind.
    /// </summary>
    public abstract class LoggerLevel
    {
        protected LoggerLevel()
        {
        }
    }

    public class Logger
    {
        /// <summary>
        /// Per-thread state; the frame it holds lasts only until Log calls Reset at the end of the
        /// next message on that thread.
        /// </summary>
        public class ThreadContext
        {
            #region Constructor
            public ThreadContext()
            {
            }
            #endregion Constructor

            #region Properties
            private StackFrame _currentFrame;
            
            public virtual StackFrame CurrentFrame
            {
                get { return _currentFrame; }
                set { _currentFrame = value; }
            }

            #endregion Properties

            #region Methods
            public virtual void Reset()
            {
                // don't override this without calling your parent ...otherwise memory leaks and such.
                _currentFrame = null;
            }
            #endregion Methods
        }
        /// <summary>
        /// Keyed by the Thread object, so CurrentThreadContext finds an entry only from its own
        /// thread through Thread.CurrentThread.
        /// </summary>
        public class ThreadContextMap : Dictionary<Thread, ThreadContext> { }

        /// <summary>
        /// Keyed by Thread; Reset only clears the frame, and the entries of threads that have
        /// ended are dropped when another thread first logs.
        /// </summary>
        private ThreadContextMap _currentContexts = new ThreadContextMap();
        /// <summary>
        /// Registration order is the order in which sinks are asked in ShouldLog and given messages
        /// in Log.
        /// </summary>
        private List<ILoggerSink> _sinks = new List<ILoggerSink>();

        /// <summary>
        /// CurrentThreadContext calls this the first time a thread needs a context. Override it to
        /// supply a ThreadContext subclass; each read returns a fresh object.
        /// </summary>
        public virtual ThreadContext CreateThreadContext
        {
            get
            {
                return new ThreadContext();
            }
        }

        /// <summary>
        /// Returns this thread's context and creates and stores one on first access. The whole
        /// lookup runs under the map lock, so two threads never change the dictionary at the same
        /// time.
        /// </summary>
        public virtual ThreadContext CurrentThreadContext
        {
            get
            {
                ThreadContext tc;
                lock (_currentContexts)
                {
                    if (_currentContexts.ContainsKey(Thread.CurrentThread))
                    {
                        tc = _currentContexts[Thread.CurrentThread];
                    }
                    else
                    {
                        // Pruning runs only when a new thread is added. It iterates a copy of the
                        // keys because removing from a Dictionary while enumerating it would
                        // throw.
                        foreach (Thread thread in new List<Thread>(_currentContexts.Keys))
                        {
                            if (!thread.IsAlive) _currentContexts.Remove(thread);
                        }
                        tc = CreateThreadContext;
                        _currentContexts[Thread.CurrentThread] = tc;
                    }
                }
                return tc;
            }
        }

        /// <summary>
        /// List.Add keeps duplicates, so a sink registered twice is asked twice and written to
        /// twice for each message.
        /// </summary>
        public void RegisterSink(ILoggerSink sink)
        {
            try
            {
                // Log and ShouldLog iterate a copy taken under the same lock.
                lock (_sinks) _sinks.Add(sink);
            }
            catch (Exception)
            {
                // eat it
            }
        }

        public void ReleaseSink(ILoggerSink sink)
        {
            try
            {
                // Remove takes out only the first matching entry, so a sink registered twice needs
                // two releases; a sink that was never registered is ignored.
                lock (_sinks) _sinks.Remove(sink);
            }
            catch (Exception)
            {
                // eat it
            }
        }

        /// <summary>
        /// Returns the live list itself, not a copy, and does not take the lock.
        /// </summary>
        public List<ILoggerSink> Sinks
        {
            get { return _sinks; }
        }

        /// <summary>
        /// Returns true as soon as any sink accepts the level, and false when there are no sinks.
        /// The try wraps the whole loop, so an exception from one sink ends the search and gives
        /// false even if a later sink would have accepted.
        /// </summary>
        public bool ShouldLog(LoggerLevel logLevel)
        {
            // A copy, so a concurrent Register or Release does not change what is enumerated.
            List<ILoggerSink> sinks;
            lock (_sinks) sinks = new List<ILoggerSink>(_sinks);
            try
            {
                foreach (ILoggerSink sink in sinks)
                {
                    if (sink.ShouldLog(this, logLevel)) return true;
                }
            }
            catch (Exception)
            {
                // eat it
            }
            return false;
        }

        /// <summary>
        /// Callers never see exceptions from sinks; a failure in one sink does not keep the message
        /// from the sinks after it.
        /// </summary>
        public void Log(LoggerLevel logLevel, params object[] items)
        {
            List<ILoggerSink> sinks;
            // The snapshot is taken before logging, so the lock is not held while sinks run.
            lock (_sinks) sinks = new List<ILoggerSink>(_sinks);
            try
            {
                logInternal(sinks, logLevel, items);
            }
            catch (Exception)
            {
                // eat it
            }
            finally
            {
                try
                {
                    // Runs after every call, even when logging failed, so a frame set on this
                    // thread's context covers only one message. On a thread that has no context
                    // yet, this first creates one.
                    CurrentThreadContext.Reset();
                }
                catch (Exception)
                {
                    // eat it
                }
            }
        }

        /// <summary>
        /// Asks each sink again about this level, so a sink that declines is skipped without
        /// affecting the rest. A single yes from ShouldLog does not force delivery to every sink.
        /// </summary>
        protected void logInternal(List<ILoggerSink> sinks, LoggerLevel logLevel, params object[] items)
        {
            foreach (ILoggerSink sink in sinks)
            {
                try
                {
                    if (!sink.ShouldLog(this, logLevel)) continue;
                    sink.Log(this, logLevel, items);
                }
                catch (Exception)
                {
                    // eat it
                }
            }
        }

        /// <summary>
        /// Gets a pretty stack trace string.
        /// </summary>
        /// <returns></returns>
        public static String GetStackTrace()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Frame 0 is this method itself, so the walk starts at 1. It stops at the first
                // frame from another assembly or at the end, so only the run of calls inside this
                // assembly is listed.
                StackTrace st = new StackTrace();
                int i = 1;
                // When there is no frame 1, GetFrame returns null, and the exception on the next
                // line lands in the catch, which returns the "Exception: " text.
                StackFrame curStackFrame = st.GetFrame(i);
                MethodBase mb = curStackFrame.GetMethod();
                Module m = mb.Module;
                Assembly a = m.Assembly;

                while ((a == Assembly.GetExecutingAssembly()) && (i < st.FrameCount))
                {
                    // Each line reads Assembly.Method(ParamTypes), for example
                    // MyLib.Log(LoggerLevel, Object[]); parameter names and the declaring type are
                    // left out.
                    StringBuilder lineStr = new StringBuilder(a.GetName().Name + "." + mb.Name + "(");
                    ParameterInfo[] pis = mb.GetParameters();
                    if (pis != null)
                    {
                        bool first = true;
                        foreach (ParameterInfo pi in pis)
                        {
                            lineStr.Append((first ? "" : ", ") + pi.ParameterType.Name);
                            first = false;
                        }
                    }
                    lineStr.Append(")");
                    if (sb.Length > 0) sb.Append(Environment.NewLine);
                    sb.Append(lineStr);
                    ++i;
                    // The next frame is read only while one exists; otherwise a keeps the current
                    // assembly and the loop ends on the i test instead.
                    if (i < st.FrameCount)
                    {
                        curStackFrame = st.GetFrame(i);
                        mb = curStackFrame.GetMethod();
                        m = mb.Module;
                        a = m.Assembly;
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "Exception: " + ex.ToString();
            }
        }

        /// <summary>
        /// Returns the first stack frame outside this assembly, i.e. the frame of the code
        /// that called into the logger, or null if there is none.
        /// </summary>
        public static StackFrame DefaultStackFrame
        {
            get
            {
                try
                {
                    // Starts at 1 to skip this getter's own frame, then moves past every frame
                    // whose method lives in this assembly, so calls through Logger and
                    // StandardLoggerLevel are passed over.
                    StackTrace st = new StackTrace();
                    int i = 1;
                    StackFrame curStackFrame = st.GetFrame(i);
                    MethodBase mb = curStackFrame.GetMethod();
                    Module m = mb.Module;
                    Assembly a = m.Assembly;
                    while ((a == Assembly.GetExecutingAssembly()) && (i < st.FrameCount))
                    {
                        ++i;
                        if (i < st.FrameCount)
                        {
                            curStackFrame = st.GetFrame(i);
                            mb = curStackFrame.GetMethod();
                            m = mb.Module;
                            a = m.Assembly;
                        }
                    }
                    // i reaching FrameCount means every frame was inside this assembly, so there
                    // is no outside caller.
                    if (i >= st.FrameCount) return null;
                    return curStackFrame;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Returns "Assembly.Type.Method(ParamTypes) " with a trailing space, for example
        /// "App.Worker.Run(String, Int32) ". It fills fileName and lineNumber from the frame's
        /// debug information.
        /// </summary>
        public static string CallingMethodName(out string fileName, out int lineNumber, StackFrame frame)
        {
            // Set first so that a null frame still returns with both outs assigned, as "" and 0.
            fileName = "";
            lineNumber = 0;

            if (frame == null) return "";

            try
            {
                MethodBase mb = frame.GetMethod();
                Module m = mb.Module;
                Assembly a = m.Assembly;

                fileName = frame.GetFileName();
                // GetFileLineNumber gives 0 and GetFileName gives null when no symbol file is
                // available. A null name becomes "[unknown]", which BuildLogString checks for.
                lineNumber = frame.GetFileLineNumber();
                if (fileName == null) fileName = "[unknown]";
                StringBuilder lineStr = new StringBuilder(mb.DeclaringType.Name + "." + mb.Name + "(");
                ParameterInfo[] pis = mb.GetParameters();
                if (pis != null)
                {
                    bool first = true;
                    foreach (ParameterInfo pi in pis)
                    {
                        lineStr.Append((first ? "" : ", ") + pi.ParameterType.Name);
                        first = false;
                    }
                }
                lineStr.Append(") ");
                return a.GetName().Name + "." + lineStr.ToString();
            }
            catch { }
            return "";
        }

    }

    /// <summary>
    /// A level made of two independent values, an error level and a volume level. A field left
    /// unset stays 0, which is ERROR for the error level and HIGH for the volume level.
    /// </summary>
    public class StandardLoggerLevel : LoggerLevel
    {
        private ERROR_LEVEL _errorLevel;
        private VOLUME_LEVEL _volumeLevel;

        #region Constructors
        public StandardLoggerLevel()
        {
        }

        public StandardLoggerLevel(ERROR_LEVEL errorLevel, VOLUME_LEVEL volumeLevel)
        {
            _errorLevel = errorLevel;
            _volumeLevel = volumeLevel;
        }

        /// <summary>
        /// The volume stays 0 (DEFAULT, equal to HIGH), so the FATAL preset below prints as "F H".
        /// </summary>
        public StandardLoggerLevel(ERROR_LEVEL errorLevel)
        {
            _errorLevel = errorLevel;
        }
        #endregion Constructors

        #region Properties
        public VOLUME_LEVEL VolumeLevel
        {
            get { return _volumeLevel; }
            set { _volumeLevel = value; }
        }

        public ERROR_LEVEL ErrorLevel {
            get { return _errorLevel; }
            set { _errorLevel = value; }
        }

        #endregion Properties

        #region Loggers and Levels
        #region helpers
        /// <summary>
        /// Several names share one value (DEFAULT and ERROR are both 0), so ToString on 0 may
        /// return either name; BuildLogString writes "E" for it.
        /// </summary>
        public enum ERROR_LEVEL
        {
            DEFAULT = 0,
            FATAL = -1,
            ERROR = 0,
            WARNING = 1,
            TRACE = 2,
            INFO = 99
        }

        /// <summary>
        /// DEFAULT and HIGH are both 0, so the *_HIGH levels are equal to the bare levels in value;
        /// BuildLogString writes "H" for it.
        /// </summary>
        public enum VOLUME_LEVEL
        {
            DEFAULT = 0,
            IMMEDIATE = -1,
            HIGH = 0,
            MEDIUM = 1,
            LOW = 2,
            TRACE = 3,
            DETAILED_TRACE = 4
        }
        #endregion helpers

        #region Fatal
        public static StandardLoggerLevel FATAL = new StandardLoggerLevel(ERROR_LEVEL.FATAL);
        #endregion Fatal

        #region Errors
        /// <summary>
        /// Each bare preset and its _HIGH twin, such as ERROR and ERROR_HIGH, are separate objects
        /// holding the same two values, so only a reference comparison tells them apart.
        /// </summary>
        public static StandardLoggerLevel ERROR = new StandardLoggerLevel(ERROR_LEVEL.DEFAULT, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel ERROR_IMMEDIATE = new StandardLoggerLevel(ERROR_LEVEL.DEFAULT, VOLUME_LEVEL.IMMEDIATE);
        public static StandardLoggerLevel ERROR_HIGH = new StandardLoggerLevel(ERROR_LEVEL.DEFAULT, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel ERROR_MEDIUM = new StandardLoggerLevel(ERROR_LEVEL.DEFAULT, VOLUME_LEVEL.MEDIUM);
        public static StandardLoggerLevel ERROR_LOW = new StandardLoggerLevel(ERROR_LEVEL.DEFAULT, VOLUME_LEVEL.LOW);
        public static StandardLoggerLevel ERROR_TRACE = new StandardLoggerLevel(ERROR_LEVEL.DEFAULT, VOLUME_LEVEL.TRACE);
        #endregion Errors

        #region Warnings
        public static StandardLoggerLevel WARNING = new StandardLoggerLevel(ERROR_LEVEL.WARNING, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel WARNING_IMMEDIATE = new StandardLoggerLevel(ERROR_LEVEL.WARNING, VOLUME_LEVEL.IMMEDIATE);
        public static StandardLoggerLevel WARNING_HIGH = new StandardLoggerLevel(ERROR_LEVEL.WARNING, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel WARNING_MEDIUM = new StandardLoggerLevel(ERROR_LEVEL.WARNING, VOLUME_LEVEL.MEDIUM);
        public static StandardLoggerLevel WARNING_LOW = new StandardLoggerLevel(ERROR_LEVEL.WARNING, VOLUME_LEVEL.LOW);
        public static StandardLoggerLevel WARNING_TRACE = new StandardLoggerLevel(ERROR_LEVEL.WARNING, VOLUME_LEVEL.TRACE);
        #endregion Warnings

        #region Information
        public static StandardLoggerLevel INFO = new StandardLoggerLevel(ERROR_LEVEL.INFO, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel INFO_IMMEDIATE = new StandardLoggerLevel(ERROR_LEVEL.INFO, VOLUME_LEVEL.IMMEDIATE);
        public static StandardLoggerLevel INFO_HIGH = new StandardLoggerLevel(ERROR_LEVEL.INFO, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel INFO_MEDIUM = new StandardLoggerLevel(ERROR_LEVEL.INFO, VOLUME_LEVEL.MEDIUM);
        public static StandardLoggerLevel INFO_LOW = new StandardLoggerLevel(ERROR_LEVEL.INFO, VOLUME_LEVEL.LOW);
        public static StandardLoggerLevel INFO_TRACE = new StandardLoggerLevel(ERROR_LEVEL.INFO, VOLUME_LEVEL.TRACE);
        #endregion Information

        #region Trace
        public static StandardLoggerLevel TRACE = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel TRACE_IMMEDIATE = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.IMMEDIATE);
        public static StandardLoggerLevel TRACE_HIGH = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.DEFAULT);
        public static StandardLoggerLevel TRACE_MEDIUM = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.MEDIUM);
        public static StandardLoggerLevel TRACE_LOW = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.LOW);
        public static StandardLoggerLevel TRACE_TRACE = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.TRACE);
        /// <summary>
        /// Only the trace group has a DETAILED_TRACE preset.
        /// </summary>
        public static StandardLoggerLevel TRACE_DETAILED_TRACE = new StandardLoggerLevel(ERROR_LEVEL.TRACE, VOLUME_LEVEL.DETAILED_TRACE);
        #endregion Trace
        #endregion Object Definations for Default Levels.

        #region Utility Methods
        /// <summary>
        /// Builds "timestamp levelcode Tthread file:line method", then a newline, then all items
        /// joined together. A null frame falls back to the first frame outside this assembly.
        /// </summary>
        public static string BuildLogString(StackFrame frame, LoggerLevel loggerLevel, params object[] items)
        {
            if (frame == null) frame = Logger.DefaultStackFrame;

            DateTime dtNow = DateTime.Now;
            // Uses local time to the second, with no time zone.
            string sTimeStamp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
            string sLevelCode;

            StandardLoggerLevel sll = loggerLevel as StandardLoggerLevel;
            if (sll != null)
            {
                // Code is the first letter of each enum name, for example WARNING and MEDIUM give
                // "W M"; negative values give "F" and "I", and the shared 0 values "E" and "H".
                string errorName = sll.ErrorLevel == ERROR_LEVEL.ERROR ? "ERROR" : sll.ErrorLevel.ToString();
                string volumeName = sll.VolumeLevel == VOLUME_LEVEL.HIGH ? "HIGH" : sll.VolumeLevel.ToString();
                sLevelCode = errorName.Substring(0, 1) + " " + volumeName.Substring(0, 1);
            }
            else
            {
                // Any level that is not a StandardLoggerLevel, including null, gets this
                // placeholder code.
                sLevelCode = "? ?";
            }

            string fileName;
            int lineNumber;
            string callingMethodName = Logger.CallingMethodName(out fileName, out lineNumber, frame);

            // Only the bare name is kept. "" and "[unknown]" have no extension and pass through
            // unchanged, which the check further down relies on.
            fileName = System.IO.Path.GetFileNameWithoutExtension(fileName);
            // Cut to 35 characters so the padded {3,-35} column below never grows wider.
            if (fileName.Length > 35) fileName = fileName.Substring(0, 35);

            #region Body Part
            StringBuilder body = new StringBuilder();

            int pcount = 0;

            // Items are appended with no separator, so "Fired loop " and 3 give "Fired loop 3".
            // pcount is 1-based, so a failing ToString on the second item is reported as item #2.
            foreach (object o in items)
            {
                pcount++;
                if (o != null)
                {
                    try
                    {
                        body.Append(o.ToString());
                    }
                    catch (Exception ex)
                    {
                        body.Append(string.Format("[error converting item #{0}: {1}]", pcount, ex.ToString()));
                    }
                }
                else
                {
                    body.Append("[null]");
                }

            }
            #endregion


            // The short form, which drops the file:line column, is used only when the file is
            // unknown and the line is 0, as happens with no symbol file or no outside frame.
            if (fileName.Equals(string.Empty) || fileName.Equals("[unknown]"))
                if (lineNumber == 0)
                    return string.Format("{0} {1} T{2} {3}{4}{5}", sTimeStamp, sLevelCode, Thread.CurrentThread.ManagedThreadId, callingMethodName, Environment.NewLine, body.ToString());

            return string.Format("{0} {1} T{2} {3,-35}:{4:D5} {5}{6}{7}", sTimeStamp, sLevelCode, Thread.CurrentThread.ManagedThreadId, fileName, lineNumber, callingMethodName, Environment.NewLine, body.ToString());
        }
        #endregion Utility Methods

    }
}
