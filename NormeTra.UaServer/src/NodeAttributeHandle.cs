using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region NodeAttributeHandle Class

    /// <summary>
    /// Maintains information about an attribute being processed by a read/write request.
    /// </summary>
    public class NodeAttributeHandle : HandleBase
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with the IO manager and attribute identifier.
        /// </summary>
        /// <param name="ioManager">The IO manager.</param>
        /// <param name="nodeManager">The node manager.</param>
        /// <param name="userAccessManager">The user access manager.</param>
        /// <param name="nodeId">The node id.</param>
        /// <param name="attributeId">The attribute id.</param>
        public NodeAttributeHandle(IIOManager ioManager, INodeManager nodeManager, IUserAccessManager userAccessManager, NodeId nodeId, uint attributeId)
            : base(nodeId, nodeManager, userAccessManager)
        {
            // The attribute id is fixed at construction; only BrowseHandle can change afterwards.
            IOManager = ioManager;
            AttributeId = attributeId;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the IO manager.
        /// </summary>
        public IIOManager IOManager { get; private set; }

        /// <summary>
        /// Gets the attribute id
        /// </summary>
        public uint AttributeId { get; private set; }

        /// <summary>
        /// Gets the current browse operation being processed in the context of a read operation.
        /// </summary>
        public BrowseHandle BrowseHandle { get; set; }
        #endregion
    }
    #endregion
}
