/*
 * Calls onTimedout every Start(seconds) seconds on a one-shot timer that is set again after each
 * call, so two calls never run at once. Failed doubles the next wait up to backoffMaximum seconds
 * and Succeeded returns it to the started period.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        /// <summary>
        /// backoffMaximum is in seconds and caps the doubling in Failed, but the wait never drops
        /// below the started period.
        /// </summary>
        private int maximum = 300;
        public int backoffMaximum { get { return maximum; } set { maximum = value; } }

        private int period = 1;
        private int wait = 1;
        private Timer timer;
        private bool disposed;
        private readonly object pollLock = new object();
        private readonly object timerLock = new object();

        public void Start(int seconds)
        {
            // Values below 1 become 1. For example, Start(0) polls every second.
            period = wait = Math.Max(1, seconds);
            onConsole?.Invoke("==========  polling every " + period + " s");
            // The timer is created with no due time, so it first fires when schedule sets it.
            // Every Change is one-shot, because its period is Infinite.
            timer = new Timer(state => poll());
            schedule();
        }

        public void Failed()
        {
            // With period 10 and maximum 300, repeated failures wait 20, 40, 80, 160, 300, 300
            // seconds. If the maximum is below the period, the wait stays at the period.
            wait = Math.Max(period, Math.Min(wait * 2, backoffMaximum));
            onConsole?.Invoke("==========  polling failed, next in " + wait + " s");
            schedule();
        }

        public void Succeeded()
        {
            wait = period;
            schedule();
        }

        public void PollNow()
        {
            // PollNow runs on the caller's thread. pollLock makes it wait for a poll in progress,
            // and its own reschedule restarts the countdown.
            poll();
        }

        public void Dispose()
        {
            lock (timerLock)
            {
                disposed = true;
                timer?.Dispose();
            }
        }

        private void poll()
        {
            lock (pollLock)
            {
                // The disposed check is made inside pollLock, so a timer callback that arrives
                // after Dispose does nothing.
                if (disposed) return;
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTECPolling", ex);
                }
                finally
                {
                    // This reschedule runs after onTimedout, which may have called Failed or
                    // Succeeded to set the wait. The Change made here replaces the one those calls
                    // made, using the same wait.
                    schedule();
                }
            }
        }

        private void schedule()
        {
            lock (timerLock)
            {
                // Dispose and schedule share timerLock and the disposed flag, so Change is never
                // called on a timer that Dispose has already disposed.
                if (!disposed) timer?.Change(wait * 1000, Timeout.Infinite);
            }
        }
    }
}
