/*
 * Raises OnBowWow once wakeUpTime milliseconds pass without a reset. The timer does not repeat, so
 * each firing needs start, restart or trigger to rearm it.
 */
using System;
using System.Timers;

namespace NorsaVex.OPCServer.OPCUtils
{
    public class Watchdog : IDisposable
    {
        private Timer timer = new Timer();
        private readonly object timerEventLock = new object();
        private double wakeUpTime = 1.0;
        private bool isDisposed = false;

        public Watchdog(string name, double wakeUpTime)
        {
            timer.Enabled = false;
            timer.AutoReset = false;
            timer.Elapsed += OnTimerElapsed;
            this.wakeUpTime = wakeUpTime;
            Name = name;
        }

        public bool IsRunning()
        {
            return timer.Enabled;
        }

        public string Name { get; set; } = string.Empty;

        public string DebugText { get; set; } = string.Empty;

        public event EventHandler OnBowWow = (b, e) => { };

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void start()
        {
            // The interval is applied only here, so restart reuses whatever interval was last set.
            timer.Interval = this.wakeUpTime;
            timer.Start();
        }

        public void stop()
        {
            timer.Stop();
        }

        public void trigger()
        {
            // Stopping and then starting resets the countdown, so regular trigger calls keep
            // OnBowWow from firing.
            timer.Stop();
            timer.Start();
        }

        public void restart()
        {
            timer.Start();
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!this.isDisposed)
            {
                if (isDisposing)
                {
                    // Free up and delete objects
                    this.timer.Elapsed -= OnTimerElapsed;
                    this.timer.Dispose();
                }
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var t = sender as Timer;
                lock (timerEventLock)
                {
                    // Stopping inside the lock means IsRunning reports false during the handler.
                    // If the handler throws, OnBowWow is raised again with null event args.
                    t.Stop();

                    OnBowWow(this, e);
                }
            }
            catch
            {
                OnBowWow(this, null);
            }
        }
    }
}
