using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region ViewHandle Class

    /// <summary>
    /// Provides a handle to a view.
    /// </summary>
    public class ViewHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with a node handle.
        /// </summary>
        public ViewHandle(IViewManager manager, ViewDescription view)
        {
            // Neither argument is checked, so both may be null.
            ViewManager = manager;
            View = view;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the manager for the method.
        /// </summary>
        public IViewManager ViewManager { get; private set; }

        /// <summary>
        /// Gets the description of the view.
        /// </summary>
        public ViewDescription View { get; private set; }
        #endregion
    }
    #endregion
}
