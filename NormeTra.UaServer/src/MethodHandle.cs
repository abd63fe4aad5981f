using System;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region MethodHandle Class

    /// <summary>
    /// Maintains information about a method being processed by a call request.
    /// </summary>
    public class MethodHandle : HandleBase
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with a node handle.
        /// </summary>
        public MethodHandle(IMethodManager manager, INodeManager nodeManager, IUserAccessManager userAccessManager, NodeId objectId, NodeId methodId)
                : base(objectId, nodeManager, userAccessManager)
        {
            // The object id is stored as the base NodeId, so ObjectId and NodeId always agree.
            MethodManager = manager;
            MethodId = methodId;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the manager for the method.
        /// </summary>
        public IMethodManager MethodManager { get; private set; }

        /// <summary>
        /// Gets the identifier of the object containing the method.
        /// </summary>
        public NodeId ObjectId { get { return NodeId; } }

        /// <summary>
        /// Gets the identifier for the method.
        /// </summary>
        public NodeId MethodId { get; private set; }

        /// <summary>
        /// Gets or sets the identifier for the method declaration.
        /// </summary>
        public NodeId MethodDeclarationId { get; set; }

        /// <summary>
        /// Gets or sets the user data if assigned to the method by the manager.
        /// </summary>
        public Object MethodData { get; set; }

        /// <summary>
        /// Specifies the callback to invoke if the method was created using one of the WriteXXX methods defined by
        /// the SDK instead of being implemented explicitly.
        /// </summary>
        public CallMethodEventHandler Dispatcher { get; set; }

        /// <summary>
        /// Gets or sets the current browse operation being processed as part of a call operation.
        /// </summary>
        public BrowseHandle BrowseHandle { get; set; }
        #endregion
    }
    #endregion
}
