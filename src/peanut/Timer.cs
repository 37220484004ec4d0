/*
 * Runs a highest-priority background thread that polls a Stopwatch and raises Tick when each due
 * time passes. Due times are fixed multiples of Period from Start, so a slow handler is followed
 * by back-to-back catch-up ticks. Stop clears the running flag and waits for the thread, unless it
 * is called from that thread.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace peanut {
    public enum TimerMode { OneShot, Periodic };

    public struct TimerCaps {
        public int periodMin;
        public int periodMax;
    }

    /// <summary>
    /// Raises Tick every Period ms (Periodic) or once (OneShot) on its own thread, until stopped.
    /// </summary>
    public class Timer : System.IDisposable {
        public event System.EventHandler Tick;
        public int Period { get; set; } = 1;
        public int Resolution { get; set; } = 1;
        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        /// <summary>
        /// Volatile so the worker loop sees the write made by Stop without delay.
        /// </summary>
        private volatile bool running;
        private System.Threading.Thread thread;

        public void Start() {
            if (running)
                return;
            running = true;
            thread = new System.Threading.Thread(run) { IsBackground = true, Priority = System.Threading.ThreadPriority.Highest };
            thread.Start();
        }

        public void Stop() {
            running = false;
            // A Tick handler calling Stop runs on this thread, and a thread joining itself would
            // block forever.
            if (thread != null && thread != System.Threading.Thread.CurrentThread)
                thread.Join();
            thread = null;
        }

        public void Dispose() {
            Stop();
        }

        private void run() {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long due = Period;
            while (running) {
                // Sleeps in steps of Resolution ms, then ticks on the due time so ticks do not drift.
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) {
                    System.Threading.Thread.Sleep((int)System.Math.Min(wait, System.Math.Max(1, Resolution)));
                    continue;
                }
                Tick?.Invoke(this, System.EventArgs.Empty);
                if (Mode == TimerMode.OneShot)
                    running = false;
                // E.g. with Period 20 and a 50 ms handler, the next two loops find wait ≤ 0 and
                // fire at once.
                due += Period;
            }
        }
    }
}
