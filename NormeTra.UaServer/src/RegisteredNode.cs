using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A node a session registered (RegisterNodes): the alias id handed to the client, the node it
    /// stands for and the handles already looked up for it.
    /// </summary>
    public class RegisteredNode
    {
        public NodeId RegisteredNodeId { get; set; }

        public NodeId ActualNodeId { get; set; }

        public BrowseHandle BrowseHandle { get; set; }

        /// <summary>
        /// The handle of the Value attribute.
        /// </summary>
        public NodeAttributeHandle NodeHandle { get; set; }

        public NotifierHandle NotifierHandle { get; set; }

        public HistoryDataHandle HistoryDataHandle { get; set; }

        public HistoryEventHandle HistoryEventHandle { get; set; }
    }
}
