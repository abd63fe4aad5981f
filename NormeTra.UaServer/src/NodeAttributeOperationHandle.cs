using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region NodeAttributeOperationHandle Class

    /// <summary>
    /// Provides a handle for an specific node attribute (read/write) operation.
    /// </summary>
    public class NodeAttributeOperationHandle : OperationHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with a node handle.
        /// </summary>
        public NodeAttributeOperationHandle(NodeAttributeHandle nodeHandle)
        {
            // The node handle may be null, and every property then falls back to null or 0.
            NodeHandle = nodeHandle;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the node handle.
        /// </summary>
        public NodeAttributeHandle NodeHandle { get; private set; }

        /// <summary>
        /// Gets the IO manager.
        /// </summary>
        public IIOManager IOManager
        {
            get
            {
                // The IO manager comes from the node handle, so a missing handle gives null.
                if (((NodeHandle != null) ? NodeHandle.IOManager : null) == null)
                {
                    return null;
                }
                return NodeHandle.IOManager;
            }
        }

        /// <summary>
        /// Gets the node manager.
        /// </summary>
        public INodeManager NodeManager
        {
            get
            {
                // The node manager also comes from the node handle, and is null without it.
                if (((NodeHandle != null) ? NodeHandle.NodeManager : null) == null)
                {
                    return null;
                }
                return NodeHandle.NodeManager;
            }
        }

        /// <summary>
        /// Gets the identifier of the node for being accessed as part of a read or write operation.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                if (((NodeHandle != null) ? NodeHandle.NodeId : null) == null)
                {
                    return null;
                }
                return NodeHandle.NodeId;
            }
        }

        /// <summary>
        /// Gets the id of the attribute being read.
        /// </summary>
        public uint AttributeId
        {
            get
            {
                // A value of 0 means there is no node handle, not a real attribute.
                if (NodeHandle == null)
                {
                    return 0;
                }
                return NodeHandle.AttributeId;
            }
        }
        #endregion
    }
    #endregion
}
