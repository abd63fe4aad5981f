using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region NotifierOperationHandle Class

    /// <summary>
    /// Provides a handle for an specific browse operation.
    /// </summary>
    public class NotifierOperationHandle : OperationHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="NotifierOperationHandle"/> class.
        /// </summary>
        /// <param name="notifierHandle">The notifier handle.</param>
        public NotifierOperationHandle(NotifierHandle notifierHandle)
        {
            // The notifier handle may be null, and the properties below then return null.
            NotifierHandle = notifierHandle;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the notifier handle.
        /// </summary>
        public NotifierHandle NotifierHandle { get; private set; }

        /// <summary>
        /// Gets the event manager.
        /// </summary>
        public IEventManager EventManager
        {
            get
            {
                // The event manager is reached through the notifier handle; both a missing handle
                // and a missing manager give null.
                if (((NotifierHandle != null) ? NotifierHandle.EventManager : null) == null)
                {
                    return null;
                }
                return NotifierHandle.EventManager;
            }
        }

        /// <summary>
        /// Gets the identifier of the node for which the browse information was requested.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                // NodeId is null when there is no notifier handle.
                if (((NotifierHandle != null) ? NotifierHandle.NodeId : null) == null)
                {
                    return null;
                }
                return NotifierHandle.NodeId;
            }
        }
        #endregion
    }
    #endregion
}
