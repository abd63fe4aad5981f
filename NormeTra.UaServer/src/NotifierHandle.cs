using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region NotifierHandle Class

    /// <summary>
    /// Maintains information about an object being processed by a browse request.
    /// </summary>
    public class NotifierHandle : HandleBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="NotifierHandle"/> class.
        /// </summary>
        /// <param name="manager">The event manager.</param>
        /// <param name="nodeManager">The node manager.</param>
        /// <param name="userAccessManager">The user access manager.</param>
        /// <param name="nodeId">The node id.</param>
        public NotifierHandle(IEventManager manager, INodeManager nodeManager, IUserAccessManager userAccessManager, NodeId nodeId)
                : base(nodeId, nodeManager, userAccessManager)
        {
            // The event manager is kept apart from the node manager held by the base, so events
            // can be served by a different component.
            EventManager = manager;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the event manager.
        /// </summary>
        public IEventManager EventManager { get; private set; }
        #endregion
    }
    #endregion
}
