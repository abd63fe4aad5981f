// Stand-in for the SDK base (NormeTra.UaBase): the context of messages (tables and limits), the secure channel of a request and the incoming request.
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The namespace and server tables and the size limits that apply to encoded messages.
    /// </summary>
    public class MessageContext
    {
        public MessageContext()
        {
            NamespaceUris = new NamespaceTable();
            ServerUris = new StringTable();
            Factory = new EncodeableFactory();
            MaxArrayLength = 65535;
            MaxStringLength = 1048576;
            MaxByteStringLength = 1048576;
            MaxMessageSize = 4194304;
        }

        public NamespaceTable NamespaceUris { get; set; }
        public StringTable ServerUris { get; set; }
        public EncodeableFactory Factory { get; set; }
        public int MaxArrayLength { get; set; }
        public int MaxStringLength { get; set; }
        public int MaxByteStringLength { get; set; }
        public int MaxMessageSize { get; set; }
    }

    /// <summary>
    /// The structures known to the encoders beside the built-in ones: data types defined at run time.
    /// </summary>
    public class EncodeableFactory
    {
        private readonly Dictionary<ExpandedNodeId, GenericStructureDataType> m_genericTypes = new Dictionary<ExpandedNodeId, GenericStructureDataType>();

        /// <summary>
        /// Makes a structure defined at run time known under its data type id and its encoding ids.
        /// </summary>
        public void AddGenericDataTypeMapping(GenericStructureDataType dataType)
        {
            if (dataType == null) throw new ArgumentNullException("dataType");

            lock (m_genericTypes)
            {
                foreach (ExpandedNodeId id in new ExpandedNodeId[] { dataType.DataTypeId, dataType.BinaryEncodingNodeId, dataType.XmlEncodingNodeId })
                {
                    if (id != null && !id.IsNull())
                    {
                        m_genericTypes[id] = dataType;
                    }
                }
            }
        }
    }

    /// <summary>
    /// How the messages of a secure channel are encoded.
    /// </summary>
    public enum MessageEncoding
    {
        Binary,
        Xml
    }

    /// <summary>
    /// The secure channel a request came through. Current is the channel of the request the calling thread serves;
    /// an in-process client sets it before it calls the server's services.
    /// </summary>
    public class SecureChannelContext
    {
        [ThreadStatic]
        private static SecureChannelContext s_current;

        public SecureChannelContext(string secureChannelId, EndpointDescription endpointDescription, MessageEncoding messageEncoding)
        {
            SecureChannelId = secureChannelId;
            EndpointDescription = endpointDescription;
            MessageEncoding = messageEncoding;
        }

        public static SecureChannelContext Current
        {
            get { return s_current; }
            set { s_current = value; }
        }

        public string SecureChannelId { get; private set; }
        public EndpointDescription EndpointDescription { get; private set; }
        public MessageEncoding MessageEncoding { get; private set; }
    }

    /// <summary>
    /// A request that came in through an endpoint, and its completion.
    /// </summary>
    public interface IEndpointIncomingRequest
    {
        IServiceRequest Request { get; }

        IServiceResponse Response { get; set; }

        /// <summary>
        /// Processes the request synchronously and sends the response.
        /// </summary>
        void CallSynchronously();

        /// <summary>
        /// Sends the response (or the error) of a request processed asynchronously.
        /// </summary>
        void OperationCompleted(IServiceResponse response, StatusCode error);
    }
}
