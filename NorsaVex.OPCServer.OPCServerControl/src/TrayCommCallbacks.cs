namespace NorsaVex.OPCServer.OPCServerControl
{
    using System;
    using NorsaVex.OPCServer.TrayCommunicationLib;

    /// <summary>
    /// Callback target handed to the duplex channel factory; the OPC server invokes these methods
    /// over the open tray connection.
    /// </summary>
    public class TrayCommCallbacks : ITrayCommCallbacks
    {
        /// <summary>
        /// Occurs when a new log message was received.
        /// </summary>
        public event EventHandler<TrayCommLogEvent> OnLogMessageReceived = delegate { };

        /// <summary>
        /// Called on heartbeat check from OPC server.
        /// Does only help to determine that the connection is alived as WCF provides that anyway.
        /// </summary>
        public void OnCheckCallback()
        {
        }

        /// <summary>
        /// Called on log events from OPC server.
        /// </summary>
        public void OnLogEvent(TrayCommLogEvent logEvent)
        {
            // The field starts as an empty delegate, so raising the event with no subscribers
            // never throws; handlers run on whichever thread delivers the callback.
            this.OnLogMessageReceived(this, logEvent);
        }
    }
}
