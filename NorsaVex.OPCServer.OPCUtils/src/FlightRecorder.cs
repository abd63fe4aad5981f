using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System;
using System.Collections;
using System.ComponentModel;

namespace NorsaVex.OPCServer.OPCUtils
{
    /// <summary>
    /// log4net appender that keeps the newest events in memory and raises OnAppendedToLog for each,
    /// optionally on the thread behind ThreadTransferChannel.
    /// </summary>
    public class FlightRecorder : AppenderSkeleton, IAppender
    {
        public delegate void delegateForAppend(LoggingEvent loggingEvent);

        private Queue eventBuffer;
        public uint MaxNoOfEventsInBuffer { get; private set; }

        public virtual object[] LogEvents => eventBuffer.ToArray();

        public int NoOfLogEvents => eventBuffer.Count;

        public ISynchronizeInvoke ThreadTransferChannel { get; set; }

        public event delegateForAppend OnAppendedToLog = loggingEvent => { };

        /// <summary>
        /// Attaches itself to the root logger, again after each reconfiguration (which empties the
        /// root's appenders), so every log event of the process is recorded.
        /// </summary>
        public FlightRecorder(uint maxNoOfEventsInBuffer)
        {
            MaxNoOfEventsInBuffer = maxNoOfEventsInBuffer;
            eventBuffer = new Queue();
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.AddAppender(this);
            hierarchy.Configured = true;
            hierarchy.ConfigurationChanged += (sender, e) => hierarchy.Root.AddAppender(this);
        }

        /// <summary>
        /// Stays open when a reconfiguration removes it from the root, so it can be attached again.
        /// </summary>
        void IAppender.Close() { }

        public void ClearEventBuffer() => eventBuffer.Clear();

        public string LoggingEventToString(LoggingEvent loggingEvent) => RenderLoggingEvent(loggingEvent);

        protected override void Append(LoggingEvent loggingEvent)
        {
            // Re-posts the call to the channel's thread so the buffer and the event handlers run
            // there; BeginInvoke does not wait for it.
            if (InvokeRequired())
            {
                ThreadTransferChannel.BeginInvoke(new delegateForAppend(Append), new object[] { loggingEvent });
                return;
            }
            try
            {
                // On any failure the buffer is emptied.
                AddLogEntry(loggingEvent);
            }
            catch (Exception)
            {
                // This really should never happen
                eventBuffer.Clear();
            }
        }

        private bool InvokeRequired()
        {
            // Se if we can use the thread transfer channel
            try
            {
                // A channel that throws on this query is treated as absent and the event is
                // appended on the calling thread.
                return (ThreadTransferChannel != null && ThreadTransferChannel.InvokeRequired);
            }
            catch (Exception)
            {
                // Ignore thread transfer
                return false;
            }
        }

        private void AddLogEntry(LoggingEvent loggingEvent)
        {
            // The oldest entries are dropped until the count is at most MaxNoOfEventsInBuffer.
            eventBuffer.Enqueue(loggingEvent);
            // Limit no of stored log entry
            while (eventBuffer.Count > MaxNoOfEventsInBuffer)
            {
                eventBuffer.Dequeue();
            }
            // No null check is needed: the event starts with an empty handler.
            OnAppendedToLog(loggingEvent);
        }
    }
}
