/*
 * Runs countdown timers, one per owner object, from a static table guarded by a single lock.
 * StartTimer creates a System.Threading.Timer that first fires after one period and then every
 * period, calling Run on a thread-pool thread. Run lowers the owner's remaining count under the
 * lock, then calls the callback outside the lock with the new count. When the count is already
 * zero at a firing, the timer is disposed and removed. StopTimer, or the closing of an owner
 * Window, removes it earlier. Callbacks therefore run on pool threads, not on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;


namespace dalnenix.lc.utils
{
    public class SafetyTimer : IDisposable
    {
        /// <summary>
        /// Equals the number of 100-nanosecond TimeSpan ticks in one second.
        /// </summary>
        public const long UNIT_SECOND = 10000000;

        #region local class

        public class TimerEventArgs : EventArgs
        {
            /// <summary>
            /// Run fills it with one boxed long, the count left after the current firing.
            /// </summary>
            public object[] data;
        }

        protected class TimerElement
        {
            public Timer executor;					/* timer */
            public long ticks;						/* value */
            public bool isRunning;					/* on/off */
        }

        protected class TimerParam
        {
            public EventCallback callback;
            public object[] param;
        }

        public delegate void EventCallback(object sender, TimerEventArgs e);

        /// <summary>
        /// Keyed by owner, so each owner has at most one timer. Every access holds singleLock.
        /// </summary>
        private static IDictionary<object, TimerElement> timers = new Dictionary<object, TimerElement>();

        #endregion

        #region constructor and destructor

        private SafetyTimer() { }

        #endregion

        #region timer methods

        private static object singleLock = new object();

        public static void StartTimer(EventCallback callback, long ticks, TimeSpan period, object owner)
        {
            /* single thread */
            lock (singleLock)
            {
                /* check environment */
                if ((callback == null) || (owner == null))
                {
                    throw new ArgumentNullException("SafetyTimer", "Null EventCallback or Owner.");
                }

                // Zero is refused, but a negative ticks value is accepted; it stops at the first
                // firing without calling back.
                if ((ticks == 0) || (period.Ticks == 0))
                {
                    throw new ArgumentOutOfRangeException("SafetyTimer", "Invalid Ticks or Period.");
                }

                // A second start for the same owner is ignored, and the running timer keeps its
                // count.
                if (timers.ContainsKey(owner))
                {
                    LogManagement.Warning("The owner already exists: " + owner);
                    return;
                }

                LogManagement.Debug(owner.ToString());
                TimerElement element = new TimerElement();
                element.ticks = ticks;
                element.isRunning = true;
                TimerParam param = new TimerParam();
                param.callback = callback;
                param.param = new object[] { owner };
                Window window = owner as Window;
                if (window != null)
                {
                    // Subscribed after the duplicate check, so a window gets one handler per
                    // timer. Timers are started from worker threads too, so the window's own thread
                    // subscribes.
                    window.Dispatcher.BeginInvoke(new Action(() => window.Closed += new EventHandler(OwnerWindow_Closed)));
                }

                // Due time and period are both period. With ticks 3, the callback runs after one,
                // two and three periods with counts 2, 1 and 0, and the fourth firing removes the
                // timer.
                element.executor = new Timer(
                    new TimerCallback(Run),
                    param,
                    period,
                    period
                 );

                timers.Add(owner, element); 
            }
        }

        /// <summary>
        /// check whether a timer is running
        /// </summary>
        /// <param name="owner"></param>
        public static bool IsRunning(object owner)
        {
            bool isRun = false;
            lock (singleLock)
            {
                isRun = timers.ContainsKey(owner);
            }

            return isRun;
        }

        /// <summary>
        /// stop a timer
        /// </summary>
        /// <param name="owner"></param>
        public static void StopTimer(object owner)
        {
            lock (singleLock)
            {
                if (timers.ContainsKey(owner))
                {
                    LogManagement.Debug(owner.ToString());
                    // Disposing the timer does not cancel a firing already under way. Run checks
                    // the table under the same lock and finds no entry.
                    timers[owner].executor.Dispose();
                    timers[owner].isRunning = false;
                    timers.Remove(owner);
                }
            }
        }

        private static void OwnerWindow_Closed(object sender, EventArgs e)
        {
            StopTimer(sender);
        }

        private static void Run(object obj)
        {
            Thread.CurrentThread.IsBackground = true;

            TimerParam param = obj as TimerParam;

            TimerElement element = null;
            long ticks;
            // The count is read, lowered and the entry removed under one lock, so overlapping ticks
            // and a restart of the owner's timer can't interleave with them.
            lock (singleLock)
            {
                // param.param[0] is the owner and serves as the table key.
                if (timers.ContainsKey(param.param[0]))
                {
                    element = timers[param.param[0]];
                }

                if (element == null || !element.isRunning)
                {
                    return;
                }

                if (element.ticks > 0)
                {
                    element.ticks--;
                }
                else
                {
                    // stop a timer
                    element.isRunning = false;
                    element.ticks = 0;
                    element.executor.Dispose();
                    timers.Remove(param.param[0]);

                    return;
                }
                ticks = element.ticks;
            }

            // raise an event
            TimerEventArgs e = new TimerEventArgs();
            e.data = new object[] { ticks };

            param.callback(param.param[0], e);

        }

        #endregion

    	#region IDispose methods
        public void Dispose()
        {
        }
        #endregion
    }
}
