/*
 * Turns each framed message from a CVM connection into an event carrying the raw payload, and
 * sends framed one-byte acks back. The base class's receive thread calls receive in a loop, and a
 * false return ends the loop and closes the connection.
 */
using System;
using System.IO;
using log4net;
using NorsaVex.OPCServer.TCPLib;

namespace NorsaVex.OPCServer.OPCBackendCommunicationLib
{
    /// <summary>
    /// Server side of one CVM connection: raises an event per received address space or value
    /// message (sender is this handler) and sends the acks back.
    /// </summary>
    public class OPCBackendServerProtocolHandler : TCPBaseProtocolHandler
    {
        private static readonly ILog Log = LogManager.GetLogger("NorsaVex.OPCServer.OPCBackendCommunicationLib");

        public event EventHandler<byte[]> OnAddressSpaceReceived;
        public event EventHandler<byte[]> OnDynamicDataReceived;

        /// <summary>
        /// The payload is just the flag byte; send serializes writes, so acks may be sent from any
        /// thread.
        /// </summary>
        public void ackAddressSpaceReceived(OPCCodec.ACKFLAG ackFlag)
        {
            send(OPCCodec.encode(OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE, new byte[] { (byte)ackFlag }));
        }

        public void ackData(OPCCodec.ACKFLAG ackFlag)
        {
            send(OPCCodec.encode(OPCCodec.MESSAGETYPE.ACK_DATA, new byte[] { (byte)ackFlag }));
        }

        protected override bool receive(Stream stream)
        {
            OPCCodec.MESSAGETYPE messageType;
            byte[] payload = OPCCodec.decode(stream, out messageType);
            if (payload == null)
            {
                return false;
            }

            switch (messageType)
            {
                case OPCCodec.MESSAGETYPE.ADDRESSSPACE:
                    // Handlers run on the receive thread, so the next message is not read until
                    // they return.
                    OnAddressSpaceReceived?.Invoke(this, payload);
                    break;
                case OPCCodec.MESSAGETYPE.DYNAMICDATA:
                    OnDynamicDataReceived?.Invoke(this, payload);
                    break;
                // Acks and unknown type bytes from the peer are logged and skipped, and the
                // connection stays open.
                default:
                    Log.Warn(string.Format("message of type {0} from {1} ignored", messageType, RemoteEndPoint));
                    break;
            }
            return true;
        }
    }
}
