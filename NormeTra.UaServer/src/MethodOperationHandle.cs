using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region MethodOperationHandle Class

    /// <summary>
    /// Provides a handle for an method operation.
    /// </summary>
    public class MethodOperationHandle : OperationHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with a method handle.
        /// </summary>
        public MethodOperationHandle(MethodHandle methodHandle)
        {
            // The method handle may be null, and every property then returns null.
            MethodHandle = methodHandle;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the method handle.
        /// </summary>
        public MethodHandle MethodHandle { get; private set; }

        /// <summary>
        /// Gets the manager for the method.
        /// </summary>
        public IMethodManager MethodManager
        {
            get
            {
                // This is null when there is no handle or when no manager was assigned.
                if (((MethodHandle != null) ? MethodHandle.MethodManager : null) == null)
                {
                    return null;
                }
                return MethodHandle.MethodManager;
            }
        }

        /// <summary>
        /// Gets the identifier of the object that defines the method being called. 
        /// </summary>
        public NodeId ObjectId
        {
            get
            {
                // ObjectId is the handle's base NodeId.
                if (((MethodHandle != null) ? MethodHandle.ObjectId : null) == null)
                {
                    return null;
                }
                return MethodHandle.ObjectId;
            }
        }

        /// <summary>
        /// Gets the identifier of the method being called.
        /// </summary>
        public NodeId MethodId
        {
            get
            {
                if (((MethodHandle != null) ? MethodHandle.MethodId : null) == null)
                {
                    return null;
                }
                return MethodHandle.MethodId;
            }
        }

        /// <summary>
        /// Gets the callback for the method if the method was defined using the WriteXXX methods
        /// defined by the SDK.
        /// </summary>
        public CallMethodEventHandler Dispatcher
        {
            get
            {
                // A null value here means the method manager has to carry out the call itself.
                if (((MethodHandle != null) ? MethodHandle.Dispatcher : null) == null)
                {
                    return null;
                }
                return MethodHandle.Dispatcher;
            }
        }
        #endregion
    }
    #endregion
}
