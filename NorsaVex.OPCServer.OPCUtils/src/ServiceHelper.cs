/*
 * Starts, stops and restarts a Windows service on background threads, reporting results through
 * the OnStartingCompleted and OnStoppingCompleted events. At most one starter and one stopper
 * thread run at a time, and workerThreadsLock guards replacing them. Starting aborts a live
 * stopper, and stopping or restarting aborts a live starter. Each worker checks the current
 * status, then makes at most MAX_TRIALS Start or Stop attempts, waiting up to three seconds for
 * the target status and one second after each failure. Restart runs a silent stopper, waits for
 * it, then calls Start.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace NorsaVex.OPCServer.OPCUtils
{
    public static class ServiceHelper
    {
        private const int SERVICESTARTTIMEOUT = 3000;
        private const int SERVICESTOPTIMEOUT = 3000;

        private const int MAX_TRIALS = 10; //Max 10 trials.
        private const int RETRY_SLEEP_INTERVAL = 1000; // 1 s
        private const int STOPTHREAD_START_TIME = 500; // 0.5s

        public static event EventHandler<bool> OnStartingCompleted = (b, e) => { };
        public static event EventHandler<bool> OnStoppingCompleted = (b, e) => { };

        /// <summary>
        /// These initial threads are never started. They only let IsAlive be read before the first
        /// call, and they are replaced by threads bound to a service name.
        /// </summary>
        private static Thread starterThread = new Thread(() => starterThreadWorker(null));
        private static Thread stopperThread = new Thread(() => stopperThreadWorker(null, true));

        private static readonly object checkRunningLock = new object();
        private static readonly object workerThreadsLock = new object();

        /// <summary>
        /// Set by the stopper worker once its controller exists; Restart waits on it for up to
        /// STOPTHREAD_START_TIME.
        /// </summary>
        private static ManualResetEvent threadAlive = new ManualResetEvent(false);

        public static bool IsInstalled(string serviceName)
        {
            var serviceInstalled = false;
            try
            {
                // Any failure while enumerating services is swallowed and reported as not
                // installed.
                serviceInstalled = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
            }
            catch
            {
            }
            return serviceInstalled;
        }

        public static bool IsRunning(string serviceName)
        {
            bool serviceRunning = false;
            // A pending start counts as running, and errors such as an unknown service name yield
            // false. The lock serialises status queries from callers and workers.
            lock (checkRunningLock)
            {
                try
                {
                    var sc = new ServiceController(serviceName);
                    serviceRunning = (sc.Status.Equals(ServiceControllerStatus.StartPending) ||
                                        sc.Status.Equals(ServiceControllerStatus.Running));
                }
                catch
                {
                }
            }
            return serviceRunning;
        }

        public static void Start(string serviceName)
        {
            lock (workerThreadsLock)
            {
                // Check if the stopper is still working
                if (stopperThread.IsAlive)
                {
                    // Aborting the stopper keeps the two workers from driving the service in
                    // opposite directions; the join waits up to five seconds.
                    stopperThread.Abort();
                    stopperThread.Join(5000);
                }

                // Start the starter thread if it isn't working already
                if (!starterThread.IsAlive)
                {
                    // A second Start while a starter is alive is ignored, even for another service
                    // name. A background thread does not keep the process alive.
                    starterThread = new Thread(() => starterThreadWorker(serviceName))
                    {
                        IsBackground = true
                    };
                    starterThread.Start();
                }
            }
        }

        public static void Stop(string serviceName)
        {
            lock (workerThreadsLock)
            {
                // Check if the starter is still working
                if (starterThread.IsAlive)
                {
                    starterThread.Abort();
                    starterThread.Join(5000);
                }

                // Start the stopper thread if it isn't working already
                if (!stopperThread.IsAlive)
                {
                    stopperThread = new Thread(() => stopperThreadWorker(serviceName, false))
                    {
                        IsBackground = true
                    };
                    stopperThread.Start();
                }
            }
        }

        public static void Restart(string serviceName)
        {
            lock (workerThreadsLock)
            {
                // Check if the starter is still working
                if (starterThread.IsAlive)
                {
                    starterThread.Abort();
                    starterThread.Join(5000);
                }
                // Start the stopper if it isn't working already
                if (!stopperThread.IsAlive)
                {
                    stopperThread = new Thread(() => stopperThreadWorker(serviceName, true))
                    {
                        IsBackground = true
                    };

                    // A new event for each restart means the wait below only sees the signal from
                    // this stopper.
                    threadAlive = new ManualResetEvent(false);
                    stopperThread.Start();

                    // Wait for the thread to start
                    threadAlive.WaitOne(STOPTHREAD_START_TIME);
                }

                // Wait for the stopper to stop
                if (stopperThread.IsAlive)
                {
                    // After up to ten seconds Start is called anyway, and it aborts a stopper that
                    // is still alive. Calling Start while holding workerThreadsLock works because
                    // Monitor locks are reentrant on one thread.
                    stopperThread.Join(10000);
                }

                // Start the starter
                Start(serviceName);
            }
        }

        private static void starterThreadWorker(string serviceName)
        {
            var startedOk = false;
            int tried = 0;
            try
            {
                if (serviceName != null)
                {
                    var sc = new ServiceController(serviceName);

                    // Only a stopped or stopping service is started; otherwise the result is
                    // whether it already runs or is starting.
                    if (sc.Status.Equals(ServiceControllerStatus.Stopped) ||
                         sc.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        while (tried++ < MAX_TRIALS && !startedOk)
                        {
                            try
                            {
                                sc.Start();
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(SERVICESTARTTIMEOUT));
                                startedOk = IsRunning(serviceName);

                            }
                            catch (Exception)
                            {
                                // A failed Start or a timed-out wait still succeeds if the service
                                // has meanwhile reached StartPending or Running.
                                startedOk = IsRunning(serviceName);
                            }
                            finally
                            {
                                if (!startedOk) Thread.Sleep(RETRY_SLEEP_INTERVAL);
                            }
                        }
                    }
                    else
                    {
                        startedOk = IsRunning(serviceName);
                    }
                }
            }
            catch
            {
            }
            // The event fires with the outcome even when serviceName was null or an exception left
            // the loop.
            OnStartingCompleted(null, startedOk);
        }

        private static void stopperThreadWorker(string serviceName, bool noMessage)
        {
            var stoppedOk = false;
            var tried = 0;

            try
            {
                if (serviceName != null)
                {
                    var sc = new ServiceController(serviceName);

                    // Signalled before the status checks, so Restart's short wait does not depend
                    // on how long the stop takes.
                    threadAlive.Set(); // Signal that the thread has started

                    if (sc.Status.Equals(ServiceControllerStatus.StartPending) ||
                         sc.Status.Equals(ServiceControllerStatus.Running))
                    {
                        while (tried++ < MAX_TRIALS && !stoppedOk)
                        {
                            try
                            {
                                sc.Stop();
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(SERVICESTOPTIMEOUT));
                                // Success means neither StartPending nor Running, so a service
                                // that is StopPending counts as stopped.
                                stoppedOk = !IsRunning(serviceName);
                            }
                            catch
                            {
                                stoppedOk = !IsRunning(serviceName);
                            }
                            finally
                            {
                                if (!stoppedOk) Thread.Sleep(RETRY_SLEEP_INTERVAL);
                            }
                        }
                    }
                    else
                    {
                        stoppedOk = !IsRunning(serviceName);
                    }
                }
            }
            catch
            {
            }
            // Restart passes noMessage true, so only a plain Stop raises OnStoppingCompleted.
            if (!noMessage)
                OnStoppingCompleted(null, stoppedOk);
        }
    }
}
