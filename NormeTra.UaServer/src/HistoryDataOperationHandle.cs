using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region HistoryDataOperationHandle Class

    /// <summary>
    /// Provides a handle for an specific history data operation.
    /// </summary>
    public class HistoryDataOperationHandle : OperationHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with a node handle.
        /// </summary>
        public HistoryDataOperationHandle(HistoryDataHandle nodeHandle)
        {
            // The node handle may be null, and every property then returns null.
            NodeHandle = nodeHandle;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the node handle.
        /// </summary>
        public HistoryDataHandle NodeHandle { get; private set; }

        /// <summary>
        /// Gets the read history data manager.
        /// </summary>
        public IHistoryReadDataManager ReadManager
        {
            get
            {
                // This is null when there is no handle or when the node has no read manager.
                if (((NodeHandle != null) ? NodeHandle.ReadManager : null) == null)
                {
                    return null;
                }
                return NodeHandle.ReadManager;
            }
        }

        /// <summary>
        /// Gets the update history data manager.
        /// </summary>
        public IHistoryUpdateDataManager UpdateManager
        {
            get
            {
                // This is null when there is no handle or when the node has no update manager.
                if (((NodeHandle != null) ? NodeHandle.UpdateManager : null) == null)
                {
                    return null;
                }
                return NodeHandle.UpdateManager;
            }
        }

        /// <summary>
        /// Gets the identifier of the node for which the read or update information was requested.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                // NodeId is null when there is no node handle.
                if (((NodeHandle != null) ? NodeHandle.NodeId : null) == null)
                {
                    return null;
                }
                return NodeHandle.NodeId;
            }
        }
        #endregion
    }
    #endregion
}
