#region Using Directives
using System;
using System.Collections.Generic;
using NormeTra.UaBase;
using NormeTra.UaServer;
#endregion

namespace NormeTra.UaServer
{
	#region RootNodeManager class
	/// <summary>
	/// The default NodeManager in an OPC UA Server instance.
	/// </summary>
	/// <remarks>
	/// Implements the INodeManager and multiple service interface.
	/// </remarks>
	public class RootNodeManager :
		INodeManagerEx,
		IEventManagerEx,
		IViewManager,
		IObjectMappingManager,
		INodeManagementManager,
		IDisposable
	{
        #region Constructors, Destructor
        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="server">The server.</param>
        public RootNodeManager(ServerManager server)
		{
            m_server         = server;
			m_namespaceIndexMap = new INodeManager[0];
			m_nodeManagers   = new List<INodeManager>();
        }

		/// <summary>
		/// Releases all resources used by the object. Subclasses can override this method.
		/// </summary>
		/// <param name="disposing">A value of 'true' indicates that Dispose was called explicitly.</param>
		protected virtual void Dispose(bool disposing)
		{
			// check if the object is being disposed explicitly.
			if (disposing)
			{
				// dispose of any node managers.
				List<INodeManager> nodeManagers = m_nodeManagers;

				if (nodeManagers != null)
				{
					// include the node managers that Shutdown removed from the list.
					foreach (INodeManager shutdownManager in m_shutdownNodeManagers)
					{
						if (!nodeManagers.Contains(shutdownManager))
						{
							nodeManagers.Add(shutdownManager);
						}
					}

					m_shutdownNodeManagers.Clear();

					// Disposes every node manager still in the list, together with those that
					// Shutdown removed from it.
					foreach (INodeManager nodeManager in nodeManagers)
					{
						// Managers that do not implement IDisposable are skipped.
						IDisposable disposeManager = nodeManager as IDisposable;

						if (disposeManager != null)
						{
							disposeManager.Dispose();
						}
					}

					// clear the list of node managers.
					nodeManagers.Clear();
				}
			}
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Releases all resources used by the object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
            GC.SuppressFinalize(this);
		}
		#endregion

		#region INodeManager Members

        #region Public Methods
        /// <summary>
        /// Called when the NodeManager is started.
        /// </summary>
        public void Startup()
		{
			// create the root data.
			CoreNodeManager coreNodeManager = new CoreNodeManager(m_server, new string[2] { "http://opcfoundation.org/UA/", m_server.Application.ApplicationUri });

			// add the CoreNodeManager.
			AddNodeManager(coreNodeManager);

			// initializes the references managed by the core node manager.
			coreNodeManager.Startup();
		}

		/// <summary>
		/// Called when the NodeManager is stopped.
		/// </summary>
		public void Shutdown()
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.Shutdown()");

			try
			{
				// create a copy to allow asynchronous cleanup of the NodeManagers.
				List<INodeManager> nodeManagers = null;

				// The list is copied and cleared, and the map is reset, under the lock. After
				// that, no lookup finds a manager that is in the middle of shutting down.
				lock (m_lock)
				{
					nodeManagers = new List<INodeManager>(m_nodeManagers);
					m_shutdownNodeManagers.AddRange(nodeManagers);
					m_nodeManagers.Clear();
					m_namespaceIndexMap = new INodeManager[0];
				}

				// notify the node managers that the server is shutting down.
				foreach (INodeManager nodeManager in nodeManagers)
				{
					nodeManager.Shutdown();
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.Shutdown()");
			}
		}

        /// <summary>
        /// Called when a session is opened.
        /// </summary>
        /// <param name="session">The session.</param>
        public void SessionOpened(Session session)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.SessionOpened()");

			try
			{
				// create a copy to allow asynchronous cleanup of the NodeManagers.
				List<INodeManager> nodeManagers = null;

				// Each session notice works on a copy taken under the lock. A node manager can
				// then be added while the list is being iterated without breaking the foreach.
				lock (m_lock)
				{
					nodeManagers = new List<INodeManager>(m_nodeManagers);
				}

				// notify the node managers.
				foreach (INodeManager nodeManager in nodeManagers)
				{
					nodeManager.SessionOpened(session);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.SessionOpened()");
			}
		}

        /// <summary>
        /// Called when a session is activated.
        /// </summary>
        /// <param name="session">The session.</param>
        public void SessionActivated(Session session)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.SessionActivated()");

			try
			{
				// create a copy to allow asynchronous cleanup of the NodeManagers.
				List<INodeManager> nodeManagers = null;

				lock (m_lock)
				{
					nodeManagers = new List<INodeManager>(m_nodeManagers);
				}

				// notify the node managers.
				foreach (INodeManager nodeManager in nodeManagers)
				{
					nodeManager.SessionActivated(session);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.SessionActivated()");
			}
		}

        /// <summary>
        /// Called when a session is closed.
        /// </summary>
        /// <param name="session">The session.</param>
        public void SessionClosed(Session session)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.SessionClosed()");

			try
			{
				// create a copy to allow asynchronous cleanup of the NodeManagers.
				List<INodeManager> nodeManagers = null;

				lock (m_lock)
				{
					nodeManagers = new List<INodeManager>(m_nodeManagers);
				}

				// notify the node managers.
				foreach (INodeManager nodeManager in nodeManagers)
				{
					nodeManager.SessionClosed(session);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.SessionClosed()");
			}
		}

        /// <summary>
        /// Gets the handle used by the INodeManager to access a node for browse operations.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="view">The view.</param>
        /// <param name="nodeId">The id for the browse node.</param>
        /// <param name="handle">The browse handle.</param>
        /// <returns></returns>
        public StatusCode GetBrowseHandle(RequestContext context, ViewHandle view, NodeId nodeId, out BrowseHandle handle)
		{
			handle = null;

			if (NodeId.IsNull(nodeId))
			{
				return StatusCodes.BadNodeIdInvalid;
			}

			// check for nodes registered by the session.
			if (nodeId.NamespaceIndex == 1 && context.Session != null)
			{
				RegisteredNode node = context.Session.FindRegisteredNode(nodeId);

				if (node != null)
				{
					// use the cached handle.
					handle = node.BrowseHandle;

					// need to re-look up handle if not in default view.
					if (view != null || node.BrowseHandle == null)
					{
						// This recursive call uses the actual node id. If the actual node is also
						// a registered id in namespace 1, it is resolved again.
						StatusCode error = GetBrowseHandle(context, view, node.ActualNodeId, out handle);

						if (StatusCode.IsBad(error))
						{
							return error;
						}

						// only cache handles for the default view.
						if (view == null)
						{
							node.BrowseHandle = handle;
						}
					}

					return StatusCodes.Good;
				}
			}

			// find the node manager for the namespace index.
			INodeManager nodeManager = FindNodeManager(nodeId.NamespaceIndex);

			if (nodeManager == null)
			{
				return StatusCodes.BadNodeIdUnknown;
			}

			// continue browsing.
			return nodeManager.GetBrowseHandle(context, view, nodeId, out handle);
		}

        /// <summary>
        /// Returns the ViewHandle for a View at a specific point in time.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="view">The view.</param>
        /// <param name="handle">The view handle.</param>
        /// <returns></returns>
        public StatusCode GetViewHandle(RequestContext context, ViewDescription view, out ViewHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.GetViewHandle(ViewId={0})", view?.ViewId);

			handle = null;

			try
			{
				// A null view means the default view. The call succeeds and leaves the handle
				// null, and GetBrowseHandle then caches handles only for that case.
				if (view == null)
				{
					return StatusCodes.Good;
				}

				// A view description with a null ViewId is accepted only when its timestamp and
				// version are also left at their defaults.
				if (NodeId.IsNull(view.ViewId))
				{
					if (view.Timestamp != DateTime.MinValue)
					{
						return StatusCodes.BadViewTimestampInvalid;
					}

					if (view.ViewVersion != 0)
					{
						return StatusCodes.BadViewVersionInvalid;
					}

					return StatusCodes.Good;
				}

				INodeManager nodeManager = FindNodeManager(view.ViewId.NamespaceIndex);

				if (nodeManager != null)
				{
					return nodeManager.GetViewHandle(context, view, out handle);
				}

				return StatusCodes.BadViewIdUnknown;
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.GetViewHandle()");
			}
		}

		/// <summary>
		/// Gets the handle used by the INodeManager to access a node.
		/// </summary>
		public StatusCode GetNodeHandle(RequestContext context, NodeId nodeId, uint attributeId, out NodeAttributeHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.GetNodeHandle(NodeId={0})", nodeId);

			handle = null;

			try
			{
				if (NodeId.IsNull(nodeId))
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				// check for nodes registered by the session.
				if (nodeId.NamespaceIndex == 1 && context.Session != null)
				{
					RegisteredNode node = context.Session.FindRegisteredNode(nodeId);

					if (node != null)
					{
						// Only handles for the Value attribute are cached. Every other attribute
						// is looked up again on each call, and the value cache is never
						// overwritten by a handle for another attribute.
						if (attributeId == Attributes.Value && node.NodeHandle != null)
						{
							handle = node.NodeHandle;
							return StatusCodes.Good;
						}

						StatusCode error = GetNodeHandle(context, node.ActualNodeId, attributeId, out handle);

						if (StatusCode.IsBad(error))
						{
							return error;
						}

						if (attributeId == Attributes.Value)
						{
							node.NodeHandle = handle;
						}

						return StatusCodes.Good;
					}
				}

				// find the node manager for the namespace index.
				INodeManager nodeManager = FindNodeManager(nodeId.NamespaceIndex);

				if (nodeManager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return nodeManager.GetNodeHandle(context, nodeId, attributeId, out handle);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.GetNodeHandle()");
			}
		}

		/// <summary>
		/// Returns the NotifierHandle for a Notifier node.
		/// </summary>
		public StatusCode GetNotifierHandle(RequestContext context, NodeId nodeId, out NotifierHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.GetNotifierHandle(NodeId={0})", nodeId);

			handle = null;

			try
			{
				if (NodeId.IsNull(nodeId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// check for nodes registered by the session.
				if (nodeId.NamespaceIndex == 1 && context.Session != null)
				{
					RegisteredNode node = context.Session.FindRegisteredNode(nodeId);

					if (node != null)
					{
						// The cached notifier handle is returned as is. It is looked up only while
						// the cache is still empty, and once filled it is never refreshed here.
						handle = node.NotifierHandle;

						if (node.NotifierHandle == null)
						{
							StatusCode error = GetNotifierHandle(context, node.ActualNodeId, out handle);

							if (StatusCode.IsBad(error))
							{
								return error;
							}

							node.NotifierHandle = handle;
						}

						return StatusCodes.Good;
					}
				}

				// find the node manager for the namespace index.
				INodeManager nodeManager = FindNodeManager(nodeId.NamespaceIndex);

				if (nodeManager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return nodeManager.GetNotifierHandle(context, nodeId, out handle);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.GetNotifierHandle()");
			}
		}

		/// <summary>
		/// Returns the MethodHandle for a Method node.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="objectId">The object id.</param>
		/// <param name="methodId">The method id.</param>
		/// <param name="handle">The method handle.</param>
		/// <result>Good if no error occurred; otherwise an error code indicating what failure has occurred while calling.</result>
		public StatusCode GetMethodHandle(
			RequestContext context,
			NodeId objectId,
			NodeId methodId,
			out MethodHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.GetMethodHandle()");

			handle = null;

			try
			{
				if (NodeId.IsNull(objectId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// check for nodes registered by the session.
				if (objectId.NamespaceIndex == 1 && context.Session != null)
				{
					RegisteredNode node = context.Session.FindRegisteredNode(objectId);

					if (node != null)
					{
						// Method calls only replace an alias with its actual id. No method handle
						// is cached on the registered node.
						objectId = node.ActualNodeId;
					}
				}

				// check for nodes registered by the session.
				if (methodId.NamespaceIndex == 1 && context.Session != null)
				{
					RegisteredNode node = context.Session.FindRegisteredNode(methodId);

					if (node != null)
					{
						methodId = node.ActualNodeId;
					}
				}

				// find the node manager for the namespace index.
				INodeManager nodeManager = FindNodeManager(objectId.NamespaceIndex);

				if (nodeManager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return nodeManager.GetMethodHandle(context, objectId, methodId, out handle);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.GetMethodHandle()");
			}
		}

		/// <summary>
		/// Returns the HistoryDataHandle for a Variable node that has history data.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="variableId">The variable id.</param>
		/// <param name="handle">The variable handle for history data.</param>
		public StatusCode GetHistoryDataHandle(
			RequestContext context,
			NodeId variableId,
			out HistoryDataHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.GetHistoryDataHandle(NodeId={0})", variableId);

			handle = null;

			try
			{
				if (NodeId.IsNull(variableId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// check for nodes registered by the session.
				if (variableId.NamespaceIndex == 1 && context.Session != null)
				{
					RegisteredNode node = context.Session.FindRegisteredNode(variableId);

					if (node != null)
					{
						// The same rule as for the notifier applies here: the first successful
						// lookup is cached on the registered node and reused afterwards.
						handle = node.HistoryDataHandle;

						if (node.HistoryDataHandle == null)
						{
							StatusCode error = GetHistoryDataHandle(context, node.ActualNodeId, out handle);

							if (StatusCode.IsBad(error))
							{
								return error;
							}

							node.HistoryDataHandle = handle;
						}

						return StatusCodes.Good;
					}
				}

				// find the node manager for the namespace index.
				INodeManager nodeManager = FindNodeManager(variableId.NamespaceIndex);

				if (nodeManager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return nodeManager.GetHistoryDataHandle(context, variableId, out handle);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.GetHistoryDataHandle()");
			}
		}

		/// <summary>
		/// Returns the HistoryEventHandle for a notifier node that has history events.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="notifierId">The notifier id.</param>
		/// <param name="handle">The object handle for history events.</param>
		public StatusCode GetHistoryEventHandle(
			RequestContext context,
			NodeId notifierId,
			out HistoryEventHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.GetHistoryEventHandle(NodeId={0})", notifierId);

			handle = null;

			try
			{
				if (NodeId.IsNull(notifierId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// check for nodes registered by the session.
				if (notifierId.NamespaceIndex == 1 && context.Session != null)
				{
					RegisteredNode node = context.Session.FindRegisteredNode(notifierId);

					if (node != null)
					{
						// The history event handle is cached on the first successful lookup in the
						// same way.
						handle = node.HistoryEventHandle;

						if (node.HistoryEventHandle == null)
						{
							StatusCode error = GetHistoryEventHandle(context, node.ActualNodeId, out handle);

							if (StatusCode.IsBad(error))
							{
								return error;
							}

							node.HistoryEventHandle = handle;
						}

						return StatusCodes.Good;
					}
				}

				// find the node manager for the namespace index.
				INodeManager nodeManager = FindNodeManager(notifierId.NamespaceIndex);

				if (nodeManager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return nodeManager.GetHistoryEventHandle(context, notifierId, out handle);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.GetHistoryEventHandle()");
			}
		}

		/// <summary>
		/// Starts the browse operation.
		/// </summary>
		/// <remarks>
		/// The operation is passed to the node manager that owns the continuation point.
		/// </remarks>
		public StatusCode BeginBrowse(
			RequestContext context,
			BrowseOperationHandle nodeToBrowse,
			ContinuationPoint continuationPoint,
			bool releaseContinuationPoint,
			System.Delegate callback,
			object callbackData)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.BeginBrowse()");

			try
			{
				// The continuation point decides which node manager continues the browse. A null
				// continuation point throws, and no status code is returned for it.
				return continuationPoint.NodeManager.BeginBrowse(context, nodeToBrowse, continuationPoint, releaseContinuationPoint, callback, callbackData);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.BeginBrowse()");
			}
		}

		/// <summary>
		/// Starts the translate path operation.
		/// </summary>
		public StatusCode BeginTranslate(
			RequestContext context,
			BrowseOperationHandle nodeToBrowse,
			RelativePath relativePath,
			uint index,
			System.Delegate callback,
			object callbackData)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.BeginTranslate()");

			try
			{
				// Translation is sent to the manager stored in the browse handle, not to the one
				// found by namespace.
				return nodeToBrowse.NodeManager.BeginTranslate(context, nodeToBrowse, relativePath, index, callback, callbackData);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.BeginTranslate()");
			}
		}

        #endregion
        #endregion

        #region INodeManagerEx Members

        #region Public Methods
        /// <summary>
        /// Allows the root node manager to track which node managers are referencing nodes in other namespaces.
        /// </summary>
        /// <remarks>
        /// This allows the delete the cross references before deleting the objects for the other namespace.
        /// </remarks>
        public void AddCrossReference(NodeId sourceNodeId, INodeManager manager)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.AddCrossReference()");

			try
			{
				if (NodeId.IsNull(sourceNodeId))
				{
					throw new ArgumentNullException("sourceNodeId");
				}

				if (manager == null)
				{
					throw new ArgumentNullException("manager");
				}

				// find the node manager for the namespace index.
				INodeManagerEx ex = FindNodeManager(sourceNodeId.NamespaceIndex) as INodeManagerEx;

				if (ex != null)
				{
					ex.AddCrossReference(sourceNodeId, manager);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.AddCrossReference()");
			}
		}

        /// <summary>
        /// Called when a NodeManager breaks a cross reference.
        /// </summary>
        public void RemoveCrossReference(NodeId sourceNodeId, INodeManager manager)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.RemoveCrossReference()");

			try
			{
				if (NodeId.IsNull(sourceNodeId))
				{
					throw new ArgumentNullException("sourceNodeId");
				}

				if (manager == null)
				{
					throw new ArgumentNullException("manager");
				}

				// find the node manager for the namespace index.
				INodeManagerEx ex = FindNodeManager(sourceNodeId.NamespaceIndex) as INodeManagerEx;

				if (ex != null)
				{
					ex.RemoveCrossReference(sourceNodeId, manager);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.RemoveCrossReference()");
			}
		}

        /// <summary>
        /// Whether a reference is in the view.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="view">The view.</param>
        /// <param name="sourceHandle">The source handle.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">If true the inverse reference.</param>
        /// <param name="targetId">The target id.</param>
        /// <returns></returns>
        public bool IsReferenceInView(
			RequestContext context,
			ViewHandle view,
			BrowseHandle sourceHandle,
			NodeId referenceTypeId,
			bool isInverse,
			ExpandedNodeId targetId)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.IsReferenceInView(ViewId={0})", view?.View.ViewId);

			try
			{
				if (sourceHandle == null)
				{
					throw new ArgumentNullException("sourceHandle");
				}

				if (referenceTypeId == null)
				{
					throw new ArgumentNullException("referenceTypeId");
				}

				if (NodeId.IsNull(targetId))
				{
					throw new ArgumentNullException("targetId");
				}

				// With no view, every reference counts as being in the view.
				if (view != null)
				{
					return view.ViewManager.IsReferenceInView(context, view, sourceHandle, referenceTypeId, isInverse, targetId);
				}

				return true;
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.IsReferenceInView()");
			}
		}

        /// <summary>
        /// Links a model to a node.
        /// </summary>
        public ModelHandle LinkModelToNode(NodeId rootId, object instance, object syncLock = null, IModelMapper mapper = null, double minimumSamplingInterval = 0)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.RegisterObject(NodeId={0})", rootId);

			try
			{
				if (NodeId.IsNull(rootId))
				{
					return null;
				}

				// find the node manager for the namespace index.
				IObjectMappingManager manager = FindNodeManager(rootId.NamespaceIndex) as IObjectMappingManager;

				if (manager != null)
				{
					return manager.LinkModelToNode(rootId, instance, syncLock, mapper, minimumSamplingInterval);
				}

				return null;
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.RegisterObject()");
			}
		}

        /// <summary>
        /// Unlinks a model from a node.
        /// </summary>
        public void UnlinkModelFromNode(NodeId rootId, ModelHandle handle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.UnregisterObject()");

			try
			{
				if (NodeId.IsNull(rootId))
				{
					return;
				}

				// find the node manager for the namespace index.
				IObjectMappingManager manager = FindNodeManager(rootId.NamespaceIndex) as IObjectMappingManager;

				if (manager != null)
				{
					manager.UnlinkModelFromNode(rootId, handle);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.UnregisterObject()");
			}
		}
        #endregion
        #endregion

        #region INodeManagementManager Members

        #region Public Methods
        /// <summary>
        /// Adds a node represented by the settings.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="assignedNodeId">The assigned node id</param>
        /// <returns></returns>
        public StatusCode AddNode(RequestContext context, AddNodeSettings settings, out NodeId assignedNodeId)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.AddNode");

			assignedNodeId = null;

			try
			{
				// use a default node id in namespace 1 if none was requested.
				if (NodeId.IsNull(settings.RequestedNodeId))
				{
					settings.RequestedNodeId = new NodeId(0u, (ushort)1);
				}

				// find the node manager for the namespace index.
				INodeManagementManager manager = FindNodeManager(settings.RequestedNodeId.NamespaceIndex) as INodeManagementManager;

				if (manager == null)
				{
					// A namespace with no manager that supports node management is reported as
					// rejected, not as unknown.
					return StatusCodes.BadNodeIdRejected;
				}

				return manager.AddNode(context, settings, out assignedNodeId);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.AddNode");
			}
		}

        /// <summary>
        /// Deletes a node.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="nodeId">The node id.</param>
        /// <param name="deleteTargetReferences">if set to <c>true</c> [delete target references].</param>
        /// <returns></returns>
        public StatusCode DeleteNode(RequestContext context, NodeId nodeId, bool deleteTargetReferences)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.DeleteNode(NodeId={0})", nodeId);

			try
			{
				if (NodeId.IsNull(nodeId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// find the node manager for the namespace index.
				INodeManagementManager manager = FindNodeManager(nodeId.NamespaceIndex) as INodeManagementManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.DeleteNode(context, nodeId, deleteTargetReferences);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.DeleteNode()");
			}
		}

        /// <summary>
        /// Adds a reference between two nodes represented by the settings.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="sourceNodeId">The source node id.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">if set to <c>true</c> [is inverse].</param>
        /// <param name="targetNodeId">The target node id.</param>
        /// <param name="addBiDirectional">if set to <c>true</c> [add bi directional].</param>
        /// <returns></returns>
        public StatusCode AddReference(RequestContext context, NodeId sourceNodeId, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetNodeId, bool addBiDirectional)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.AddReference(SourceNodeId={0})", sourceNodeId);

			try
			{
				if (NodeId.IsNull(sourceNodeId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// find the node manager for the namespace index.
				INodeManagementManager manager = FindNodeManager(sourceNodeId.NamespaceIndex) as INodeManagementManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.AddReference(context, sourceNodeId, referenceTypeId, isInverse, targetNodeId, addBiDirectional);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.AddReference()");
			}
		}

        /// <summary>
        /// Deletes a reference between two nodes.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="sourceNodeId">The source node id.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">if set to <c>true</c> [is inverse].</param>
        /// <param name="targetNodeId">The target node id.</param>
        /// <param name="deleteBiDirectional">if set to <c>true</c> [delete bi directional].</param>
        /// <returns></returns>
        public StatusCode DeleteReference(RequestContext context, NodeId sourceNodeId, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetNodeId, bool deleteBiDirectional)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.DeleteReference(SourceNodeId={0})", sourceNodeId);

			try
			{
				if (NodeId.IsNull(sourceNodeId))
				{
					return StatusCodes.BadNodeIdInvalid;
				}

				// find the node manager for the namespace index.
				INodeManagementManager manager = FindNodeManager(sourceNodeId.NamespaceIndex) as INodeManagementManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.DeleteReference(context, sourceNodeId, referenceTypeId, isInverse, targetNodeId, deleteBiDirectional);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.DeleteReference()");
			}
		}

		#endregion
		#endregion

		#region IEventManager Members

		#region Public Methods

		// The root owns no notifiers: the operations routed below are queued in this transaction by
		// the node manager that owns them (one manager per transaction), which also finishes it.
		public StatusCode BeginEventTransaction(RequestContext context, uint totalItemCountHint, TransactionType transactionType, Delegate callback, object callbackData, out TransactionHandle handle)
		{
			handle = new EventTransactionHandle(context, transactionType, callback, callbackData);
			return StatusCodes.Good;
		}

		public void FinishEventTransaction(TransactionHandle transaction)
		{
			EventTransactionHandle handle = transaction as EventTransactionHandle;
			IEventManager owner = (handle == null || !handle.HasItems) ? null : (handle.NotifierHandles.Count > 0) ? handle.NotifierHandles[0].EventManager : handle.ItemHandles[0].EventManager;
			if (owner != null && owner != this) owner.FinishEventTransaction(transaction);
		}

		/// <summary>
		/// Starts the event monitoring.
		/// </summary>
		public StatusCode BeginStartEventMonitoring(
			NotifierOperationHandle operationHandle,
			MonitoredItemCreateRequest settings,
			uint monitoredItemId,
			EventNotificationEventHandler callback)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.BeginStartEventMonitoring()");

			try
			{
				if (operationHandle == null)
				{
					throw new ArgumentNullException("operationHandle");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(operationHandle.NodeId.NamespaceIndex) as IEventManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.BeginStartEventMonitoring(operationHandle, settings, monitoredItemId, callback);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.BeginStartEventMonitoring()");
			}
		}

		/// <summary>
		/// Modifies the event monitoring.
		/// </summary>
		public StatusCode BeginModifyEventMonitoring(
			MonitoredItemOperationHandle operationHandle,
			MonitoredItemModifyRequest settings)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.BeginModifyEventMonitoring()");

			try
			{
				if (operationHandle == null)
				{
					throw new ArgumentNullException("operationHandle");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(operationHandle.NodeId.NamespaceIndex) as IEventManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.BeginModifyEventMonitoring(operationHandle, settings);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.BeginModifyEventMonitoring()");
			}
		}

		/// <summary>
		/// Stops the event monitoring.
		/// </summary>
		public StatusCode BeginStopEventMonitoring(MonitoredItemOperationHandle operationHandle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.BeginStopEventMonitoring()");

			try
			{
				if (operationHandle == null)
				{
					throw new ArgumentNullException("operationHandle");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(operationHandle.NodeId.NamespaceIndex) as IEventManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.BeginStopEventMonitoring(operationHandle);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.BeginStopEventMonitoring()");
			}
		}

		/// <summary>
		/// Sets the monitoring mode of the event monitoring.
		/// </summary>
		public StatusCode BeginSetEventMonitoringMode(
			MonitoredItemOperationHandle operationHandle,
			MonitoringMode monitoringMode,
			MonitoringParameters parameters)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.BeginSetEventMonitoringMode()");

			try
			{
				if (operationHandle == null)
				{
					throw new ArgumentNullException("operationHandle");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(operationHandle.NodeId.NamespaceIndex) as IEventManager;

				if (manager == null)
				{
					return StatusCodes.BadNodeIdUnknown;
				}

				return manager.BeginSetEventMonitoringMode(operationHandle, monitoringMode, parameters);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.BeginSetEventMonitoringMode()");
			}
		}

		/// <summary>
		/// Notification that an notifier has been monitored.
		/// </summary>
		public void EventMonitoringStarted(
			RequestContext context,
			NodeId notifierId,
			MonitoredItemHandle itemHandle,
			MonitoringParameters parameters,
			EventNotificationEventHandler callback)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.MonitoringStarted()");

			try
			{
				if (notifierId == null)
				{
					throw new ArgumentNullException("notifierId");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(notifierId.NamespaceIndex) as IEventManager;

				// Monitoring notices for a namespace without an IEventManager are ignored and give
				// no error status.
				if (manager != null)
				{
					manager.EventMonitoringStarted(context, notifierId, itemHandle, parameters, callback);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.MonitoringStarted()");
			}
		}

		/// <summary>
		/// Notification that a monitored item has been modified.
		/// </summary>
		public void EventMonitoringModified(
			RequestContext context,
			NodeId notifierId,
			MonitoredItemHandle itemHandle,
			MonitoringParameters parameters)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.MonitoringModified()");

			try
			{
				if (notifierId == null)
				{
					throw new ArgumentNullException("notifierId");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(notifierId.NamespaceIndex) as IEventManager;

				if (manager != null)
				{
					manager.EventMonitoringModified(context, notifierId, itemHandle, parameters);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.MonitoringModified()");
			}
		}

		/// <summary>
		/// Notification that an source has been stopped monitored.
		/// </summary>
		public void EventMonitoringStopped(
			RequestContext context,
			NodeId notifierId,
			MonitoredItemHandle itemHandle)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.MonitoringStopped()");

			try
			{
				if (notifierId == null)
				{
					throw new ArgumentNullException("notifierId");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(notifierId.NamespaceIndex) as IEventManager;

				if (manager != null)
				{
					manager.EventMonitoringStopped(context, notifierId, itemHandle);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.MonitoringStopped()");
			}
		}

        /// <summary>
        /// Reports the event.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="e">The event.</param>
        /// <exception cref="System.ArgumentNullException">e</exception>
        public void ReportEvent(NodeId notifierId, GenericEvent e)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}

			// A null notifier means the event is reported on the Server object.
			if (notifierId == null)
			{
				notifierId = ObjectIds.Server;
			}

			// verbosely outputs the events being reported.
			if (TraceBase<TraceServerModuleInfo>.IncludeData)
			{
				TraceBase<TraceServerModuleInfo>.Data("Event {{ Notifier={0} EventId={1} EventType={2} SourceNode={3} }}", notifierId, (ByteString)e.EventId, e.EventType, e.SourceNode);
			}

			// find the node manager for the namespace index.
			IEventManagerEx manager = FindNodeManager(notifierId.NamespaceIndex) as IEventManagerEx;

			// An event for a namespace whose manager lacks IEventManagerEx is dropped without any
			// error.
			if (manager == null)
			{
				return;
			}

			manager.ReportEvent(notifierId, e);
		}

        /// <summary>
        /// Request to refresh the conditions monitored.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="callback">The callback.</param>
        public void ConditionRefresh(
			RequestContext context,
			NodeId notifierId,
			MonitoredItemHandle itemHandle,
			EventNotificationEventHandler callback)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) TraceBase<TraceServerInternalModuleInfo>.Data("=> RootNodeManager.ConditionRefresh");

			try
			{
				if (notifierId == null)
				{
					throw new ArgumentNullException("notifierId");
				}

				// find the node manager for the namespace index.
				IEventManager manager = FindNodeManager(notifierId.NamespaceIndex) as IEventManager;

				if (manager == null)
				{
					return;
				}

				manager.ConditionRefresh(context, notifierId, itemHandle, callback);
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) TraceBase<TraceServerInternalModuleInfo>.Data("<= RootNodeManager.ConditionRefresh");
			}
		}

		/// <summary>
		/// Called when a NodeManager notifies an event to a cross-reference.
		/// </summary>
		public void AddNotifier(NodeId notifierId, IEventManager manager)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.AddNotifier()");

			try
			{
				if (NodeId.IsNull(notifierId))
				{
					throw new ArgumentNullException("notifierId");
				}

				if (manager == null)
				{
					throw new ArgumentNullException("manager");
				}

				// find the node manager for the namespace index.
				IEventManagerEx ex = FindNodeManager(notifierId.NamespaceIndex) as IEventManagerEx;

				if (ex != null)
				{
					ex.AddNotifier(notifierId, manager);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.AddNotifier()");
			}
		}

		/// <summary>
		/// Called when a NodeManager stops notifying an event to a cross-reference.
		/// </summary>
		public void RemoveNotifier(NodeId notifierId, IEventManager manager)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.RemoveNotifier()");

			try
			{
				if (NodeId.IsNull(notifierId))
				{
					throw new ArgumentNullException("sourceNodeId");
				}

				if (manager == null)
				{
					throw new ArgumentNullException("manager");
				}

				// find the node manager for the namespace index.
				IEventManagerEx ex = FindNodeManager(notifierId.NamespaceIndex) as IEventManagerEx;

				if (ex != null)
				{
					ex.RemoveNotifier(notifierId, manager);
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.RemoveNotifier()");
			}
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the node manager for the core namespace.
		/// </summary>
		public BaseNodeManager CoreNodeManager => (BaseNodeManager)FindNodeManager((ushort)0);
		#endregion

		#region Node Manager Collection
		/// <summary>
		/// Returns the node manager for the specified namespace index.
		/// </summary>
		/// <param name="namespaceIndex">The namespace index.</param>
		public INodeManager FindNodeManager(ushort namespaceIndex)
		{
			// The lock makes the read pair with IndexNodeManager, which swaps in a new array under
			// the same lock.
			lock (m_lock)
			{
				// An index at or beyond the map length, or one whose slot was never filled, gives
				// null. Every caller turns that null into a status code, a null result or a silent
				// return, so it must check for null.
				if (m_namespaceIndexMap != null && m_namespaceIndexMap.Length > namespaceIndex)
				{
					return m_namespaceIndexMap[namespaceIndex];
				}

				return null;
			}
		}

        /// <summary>
        /// Adds the node manager.
        /// </summary>
        /// <param name="nodeManager">The node manager.</param>
        /// <exception cref="System.ArgumentNullException">nodeManager</exception>
        public void AddNodeManager(BaseNodeManager nodeManager)
		{
			if (nodeManager == null)
			{
				throw new ArgumentNullException("nodeManager");
			}

			// Each namespace URI of the manager is registered in order, so one manager can own
			// several indexes. The core manager takes the two URIs passed in Startup.
			for (int ii = 0; ii < nodeManager.NamespaceUris.Length; ii++)
			{
				AddNodeManager(nodeManager.NamespaceUris[ii], nodeManager);
			}
		}
        /// <summary>
        /// Adds the node manager.
        /// </summary>
        /// <param name="namespaceUri">The namespace URI.</param>
        /// <param name="nodeManager">The node manager.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">
        /// namespaceUri
        /// or
        /// nodeManager
        /// </exception>
        /// <exception cref="System.ArgumentException">NamespaceURI has already a node manager assigned.</exception>
        public ushort AddNodeManager(string namespaceUri, INodeManager nodeManager)
		{
			if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> RootNodeManager.AddNodeManager(NamespaceUri={0})", namespaceUri);

			try
			{
				if (string.IsNullOrEmpty(namespaceUri))
				{
					throw new ArgumentNullException("namespaceUri");
				}

				if (nodeManager == null)
				{
					throw new ArgumentNullException("nodeManager");
				}

				// verify that the NamespaceUri can be added to the namespace table.
				if (m_server.NamespaceUris.GetIndexOrAppend(namespaceUri) == -1)
				{
					throw new ArgumentException("NamespaceURI has already a node manager assigned.", "namespaceUri");
				}

				lock (m_lock)
				{
					// IndexNodeManager takes m_lock again. This works because a Monitor lock can
					// be re-entered by the thread that holds it.
					ushort namespaceIndex = IndexNodeManager(namespaceUri, nodeManager);

					// Contains keeps a manager that owns several namespaces from being listed
					// twice. Without it, one manager would get each session notice, Shutdown and
					// Dispose once per namespace.
					if (!m_nodeManagers.Contains(nodeManager))
					{
						m_nodeManagers.Add(nodeManager);
					}

					return namespaceIndex;
				}
			}
			finally
			{
				if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= RootNodeManager.AddNodeManager()");
			}
		}

        /// <summary>
        /// Finds the type table.
        /// </summary>
        /// <param name="typeId">The type id.</param>
        /// <returns></returns>
        private ITypeTable FindTypeTable(ExpandedNodeId typeId)
		{
			// A null type id gives no type table. A manager that does not implement ITypeTable
			// also gives null.
			if (NodeId.IsNull(typeId))
			{
				return null;
			}

			ITypeTable typeTable = null;

			// find the node manager for the namespace index.
			INodeManager nodeManager = FindNodeManager(typeId.NamespaceIndex);

			if (nodeManager != null)
			{
				typeTable = nodeManager as ITypeTable;
			}

			return typeTable;
		}

        /// <summary>
        /// Indexes the node manager.
        /// </summary>
        /// <param name="namespaceUri">The namespace URI.</param>
        /// <param name="nodeManager">The node manager.</param>
        /// <returns></returns>
        private ushort IndexNodeManager(string namespaceUri, INodeManager nodeManager)
		{
			// it is much faster to extend an array using an index.
			int namespaceIndex = m_server.NamespaceUris.GetIndexOrAppend(namespaceUri);

			if (namespaceIndex < 0)
			{
				// Returned when the namespace table yields a negative index. UInt16.MaxValue is
				// then the result of AddNodeManager, and that index never maps to a manager here.
				return UInt16.MaxValue;
			}

			lock (m_lock)
			{
				if (namespaceIndex >= m_namespaceIndexMap.Length)
				{
					// Grows the map to exactly namespaceIndex + 1 slots, copying the old entries.
					// Example: with 3 slots and index 5, the new array has 6 slots, and slots 3
					// and 4 stay null so that lookups for them return null.
					INodeManager[] map = new INodeManager[namespaceIndex + 1];

					for (int ii = 0; ii < m_namespaceIndexMap.Length; ii++)
					{
						map[ii] = m_namespaceIndexMap[ii];
					}

					m_namespaceIndexMap = map;
				}

				// A later manager for the same namespace index replaces the earlier one in the
				// map. The earlier manager stays in m_nodeManagers, so it still receives session
				// notices, Shutdown and Dispose.
				m_namespaceIndexMap[namespaceIndex] = nodeManager;
			}

			return (ushort)namespaceIndex;
		}
		#endregion

		#region Private Fields
		private ServerManager        m_server;
		private object               m_lock = new object();
		private INodeManager[]       m_namespaceIndexMap;
		private List<INodeManager>   m_nodeManagers;
		private List<INodeManager>   m_shutdownNodeManagers = new List<INodeManager>();
		#endregion
	}
	#endregion
}
