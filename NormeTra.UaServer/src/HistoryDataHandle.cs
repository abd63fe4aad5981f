using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region HistoryDataHandle Class

    /// <summary>
    /// Maintains information about an object for which history data are processed.
    /// </summary>
    public class HistoryDataHandle : HandleBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryDataHandle"/> class.
        /// </summary>
        /// <param name="readManager">The read history data manager.</param>
        /// <param name="updateManager">The update history data manager.</param>
        /// <param name="nodeManager">The node manager.</param>
        /// <param name="userAccessManager">The user access manager.</param>
        /// <param name="nodeId">The node id.</param>
        public HistoryDataHandle(IHistoryReadDataManager readManager, IHistoryUpdateDataManager updateManager, INodeManager nodeManager, IUserAccessManager userAccessManager, NodeId nodeId)
            : base(nodeId, nodeManager, userAccessManager)
        {
            // Either manager may be null when a node supports only reading or only updating
            // history.
            ReadManager = readManager;
            UpdateManager = updateManager;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the read history data manager.
        /// </summary>
        public IHistoryReadDataManager ReadManager { get; private set; }

        /// <summary>
        /// Gets the update history data manager.
        /// </summary>
        public IHistoryUpdateDataManager UpdateManager { get; private set; }
        #endregion
    }
    #endregion
}
