/*
 * Runs a background thread that calls the client interface's simulated cache update, with a
 * one-second pause after each update, until stopped. start creates the thread only when none
 * exists, so repeated calls do not add threads. stop aborts the thread, waits for it and clears
 * the field so that start can run again. Exceptions in either call are logged and not rethrown.
 */
using System;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NorsaVex.OPCServer.UAInterface;
using System.Threading;
using System.Diagnostics;

namespace NorsaVex.OPCServer.UAInterface
{
    public class UASimulator
    {
        private const int SIMULATIONTHREAD_STOP_TIME = 2000;
        private const int SIMULATIONTHREAD_CYCLE_TIME = 1000;

        private UAClientInterface clientInterface;
        private Thread simulationThread;

        public UASimulator(UAClientInterface clientInterface)
        {
            this.clientInterface = clientInterface;
        }

        public void start()
        {
            try {
                if (simulationThread == null) {
                    simulationThread = new Thread( () => { simulationThreadWorker(clientInterface); } );
                    // As a background thread it does not keep the process alive if stop is never
                    // called.
                    simulationThread.IsBackground = true;
                    simulationThread.Start();
                }
            }
            catch (Exception e) {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType() + " from " + e.Source + ": " + e.Message);
            }
        }

        public void stop()
        {
            try {
                if (simulationThread != null) {
                    simulationThread.Abort();
                    // The wait is bounded by the stop time, so stop returns after about two
                    // seconds at most even if the thread has not yet ended.
                    simulationThread.Join(SIMULATIONTHREAD_STOP_TIME);
                    simulationThread = null;
                }
            }
            catch (Exception e) {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType() + " from " + e.Source + ": " + e.Message);
            }
        }

        private void simulationThreadWorker(UAClientInterface clientInterface)
        {
            Thread.CurrentThread.Name = String.Format("simulation thread: id {0} ({1})", Thread.CurrentThread.ManagedThreadId, AppDomain.GetCurrentThreadId());
            // One update per cycle time; the loop has no exit condition, it ends only through Abort.
            while (true) {
                clientInterface.simulateCacheUpdate();
                Thread.Sleep(SIMULATIONTHREAD_CYCLE_TIME);
            }
        }
    }
}
