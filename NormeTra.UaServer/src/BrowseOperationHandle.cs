using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region BrowseOperationHandle Class

    /// <summary>
    /// Provides a handle for an specific browse operation.
    /// </summary>
    public class BrowseOperationHandle : OperationHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="BrowseOperationHandle"/> class.
        /// </summary>
        /// <param name="browseHandle">The browse handle.</param>
        /// <param name="viewHandle">The view handle.</param>
        public BrowseOperationHandle(BrowseHandle browseHandle, ViewHandle viewHandle)
        {
            // Either handle may be null; the properties below then return null instead of
            // throwing.
            BrowseHandle = browseHandle;
            ViewHandle = viewHandle;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the browse handle.
        /// </summary>
        public BrowseHandle BrowseHandle { get; private set; }

        /// <summary>
        /// Gets the optional filtering settings.
        /// </summary>
        public ViewHandle ViewHandle { get; private set; }

        /// <summary>
        /// Gets the optional filtering settings.
        /// </summary>
        public IViewManager ViewManager
        {
            get
            {
                // A missing view handle and a view handle without a manager look the same to the
                // caller: both give null.
                if (((ViewHandle != null) ? ViewHandle.ViewManager : null) == null)
                {
                    return null;
                }
                return ViewHandle.ViewManager;
            }
        }

        /// <summary>
        /// Gets the node manager.
        /// </summary>
        public INodeManager NodeManager
        {
            get
            {
                // A null BrowseHandle gives null instead of a NullReferenceException.
                if (((BrowseHandle != null) ? BrowseHandle.NodeManager : null) == null)
                {
                    return null;
                }
                return BrowseHandle.NodeManager;
            }
        }

        /// <summary>
        /// Gets the identifier of the node for which the browse information was requested.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                if (((BrowseHandle != null) ? BrowseHandle.NodeId : null) == null)
                {
                    return null;
                }
                return BrowseHandle.NodeId;
            }
        }
        #endregion
    }
    #endregion
}
