/*
 * Keeps recent log messages in memory under increasing line numbers, so callers can poll a range
 * of lines and be told when new ones arrive. The store, the counter and the lock are static, so
 * every instance shares one buffer.
 */
using System;
using System.Collections.Generic;

using ConfigReaders = Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class MemoryLoggerSink : BaseLoggerSink
    {
		/// <summary>
		/// s_curline is the number of the last line written. It only grows and is not reset by
		/// Reset, so numbering continues after the buffer is cleared.
		/// </summary>
		static int                  s_curline = 0;
		static SortedDictionary<int,string> s_loggedlines = new SortedDictionary<int,string>();
        static object               s_loggedlines_mutex = new object();
        static int                  s_maxlines = 1000;


        public event EventHandler<EventArgs> LogChanged;

        public MemoryLoggerSink(
            Logger logger,
            ConfigReaders.IConfigReaderProvider configReaderProvider,
            LoggerLevelMgr loggerLevelMgr,
            string sinkArgs
            )
            : base(logger, configReaderProvider,loggerLevelMgr)
        {
        }

        private void FireLogChanged()
        {
            EventHandler<EventArgs> logChanged = this.LogChanged;
            if (logChanged != null)
            {
                logChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// The counter is read under the shared lock so the value matches the writers.
        /// </summary>
        public int CurLine
        {
            get
            {
                int cur;
                lock (s_loggedlines_mutex)
                {
                    cur = s_curline;
                }
                return cur;
            }
        }

        public System.Collections.Generic.Dictionary<int,string> RetrieveLogLines(
            int startLine,int endLine)
        {
			System.Collections.Generic.Dictionary<int,string> LogLines =
				new System.Collections.Generic.Dictionary<int,string>();

            lock (s_loggedlines_mutex)
            {
				for (int i=startLine; i<endLine && i<=s_curline; i++)
				{
					if (s_loggedlines.ContainsKey(i))
					{
					LogLines.Add(i,s_loggedlines[i]);
					}
				}
			}
			return LogLines;
		}

        public void Reset()
        {
            lock (s_loggedlines_mutex)
            {
                s_loggedlines.Clear();
            }
        }

        public override bool internalLoggingEnabled(Logger logger, LoggerLevel loggerLevel)
        {
            return true;
        }

        public override void internalWriteLogEntry(Logger logger, LoggerLevel loggerLevel, string logMessage)
        {
            lock (s_loggedlines_mutex)
            {
                // Excess lines are trimmed before the add. For example, with 1001 lines held and a
                // limit of 1000, one line is evicted and one is added, so 1001 lines remain.
                int numremove = (s_loggedlines.Count - s_maxlines);
                if (numremove > 0)
                {
                    List<int> rem = new List<int>();
                    // Keys come in line order, so the oldest lines are evicted.
                    var e = s_loggedlines.Keys.GetEnumerator();
                    while (e.MoveNext() && numremove > 0)
                    {
                        rem.Add(e.Current);
                        numremove--;
                    }
                    foreach (int rv in rem)
                    {
                        s_loggedlines.Remove(rv);
                    }
                }
                s_curline++;
                s_loggedlines.Add(s_curline, logMessage);
            }

            // Raised after the lock is released, so handlers run without holding the shared lock.
            FireLogChanged();
        }
    }
}
