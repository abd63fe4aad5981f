using System;
using System.IO;

namespace NorsaVex.OPCServer.OPCBackendCommunicationLib
{
    /// <summary>
    /// Framing of the messages between a CVM and the server: one byte message type, the payload
    /// length as four bytes little endian, then the payload.
    /// </summary>
    public static class OPCCodec
    {
        public enum ACKFLAG : byte { ACK_POSITIVE, ACK_NEGATIVE }

        public enum MESSAGETYPE : byte
        {
            ADDRESSSPACE = 1,
            DYNAMICDATA = 2,
            ACK_ADDRESSSPACE = 3,
            ACK_DATA = 4
        }

        private const int HEADER_SIZE = 5;

        public static byte[] encode(MESSAGETYPE messageType, byte[] payload)
        {
            byte[] message = new byte[HEADER_SIZE + payload.Length];
            message[0] = (byte)messageType;
            message[1] = (byte)payload.Length;
            message[2] = (byte)(payload.Length >> 8);
            message[3] = (byte)(payload.Length >> 16);
            message[4] = (byte)(payload.Length >> 24);
            Buffer.BlockCopy(payload, 0, message, HEADER_SIZE, payload.Length);
            return message;
        }

        /// <summary>
        /// Reads one message. Returns null when the stream ends before a message starts; a stream
        /// that ends inside a message throws EndOfStreamException.
        /// </summary>
        public static byte[] decode(Stream stream, out MESSAGETYPE messageType)
        {
            messageType = 0;
            int first = stream.ReadByte();
            if (first < 0)
            {
                return null;
            }
            messageType = (MESSAGETYPE)first;
            byte[] length = readExactly(stream, HEADER_SIZE - 1);
            return readExactly(stream, length[0] | length[1] << 8 | length[2] << 16 | length[3] << 24);
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("connection closed inside a message");
                }
                offset += read;
            }
            return buffer;
        }
    }
}
