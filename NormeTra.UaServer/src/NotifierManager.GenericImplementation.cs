using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Manages a hierarchy of notifiers (e.g. the CA model).
    /// </summary>
	public partial class NotifierManager
	{
		#region Private Methods
		/// <summary>
		/// Starts monitoring for the notifier and all of its children.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="notifier">The notifier.</param>
		/// <param name="monitoredItem">The monitored item.</param>
		private void MonitoringStarted(RequestContext context, Notifier notifier, EventMonitoredItem monitoredItem)
		{
			bool firstReference = false;
			List<Notifier> children = null;
			List<IEventManager> remoteChildren = null;

			lock (m_lock)
			{
				// OnMonitoringStarted fires only when Refs goes from 0 to 1; later items only
				// raise the count.
				firstReference = notifier.Refs == 0;
				notifier.Refs++;

				if (notifier.Children != null)
				{
					// Children and remote children are copied under the lock and walked after it
					// is released, so callbacks and remote calls never run while the lock is held,
					// and changes made meanwhile do not break the loops.
					children = new List<Notifier>(notifier.Children);
				}

				if (notifier.RemoteChildren != null)
				{
					remoteChildren = new List<IEventManager>(notifier.RemoteChildren);
				}
			}

			if (firstReference && m_callback != null)
			{
				// A failing callback is logged and does not stop the propagation to remote
				// children and children.
				try
				{
					m_callback.OnMonitoringStarted(notifier.NodeId, monitoredItem);
				}
				catch (Exception exception)
				{
					TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling OnMonitoringStarted on INotifierManagerCallback.");
				}
			}

			if (remoteChildren != null)
			{
				for (int ii = 0; ii < remoteChildren.Count; ii++)
				{
					try
					{
						remoteChildren[ii].EventMonitoringStarted(context, notifier.NodeId, monitoredItem.ItemHandle, monitoredItem.Parameters, monitoredItem.Callback);
					}
					catch (Exception exception)
					{
						TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling MonitoringStarted on remote IEventManager.");
					}
				}
			}

			if (children != null)
			{
				for (int ii = 0; ii < children.Count; ii++)
				{
					// This recursion has no visited set, so a cycle in the child links would
					// recurse without end.
					MonitoringStarted(context, children[ii], monitoredItem);
				}
			}
		}

		/// <summary>
		/// Reports a modified monitored item to the notifier and all of its children.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="notifier">The notifier.</param>
		/// <param name="monitoredItem">The monitored item.</param>
		private void MonitoringModified(RequestContext context, Notifier notifier, EventMonitoredItem monitoredItem)
		{
			if (m_callback != null)
			{
				try
				{
					m_callback.OnMonitoringModified(notifier.NodeId, monitoredItem);
				}
				catch (Exception exception)
				{
					TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling OnMonitoringModified on INotifierManagerCallback.");
				}
			}

			List<Notifier> children = null;
			List<IEventManager> remoteChildren = null;

			lock (m_lock)
			{
				if (notifier.Children != null)
				{
					children = new List<Notifier>(notifier.Children);
				}

				if (notifier.RemoteChildren != null)
				{
					remoteChildren = new List<IEventManager>(notifier.RemoteChildren);
				}
			}

			if (remoteChildren != null)
			{
				for (int ii = 0; ii < remoteChildren.Count; ii++)
				{
					try
					{
						remoteChildren[ii].EventMonitoringModified(context, notifier.NodeId, monitoredItem.ItemHandle, monitoredItem.Parameters);
					}
					catch (Exception exception)
					{
						TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling MonitoringModified on remote IEventManager.");
					}
				}
			}

			if (children != null)
			{
				for (int ii = 0; ii < children.Count; ii++)
				{
					MonitoringModified(context, children[ii], monitoredItem);
				}
			}
		}

		/// <summary>
		/// Stops monitoring for the notifier and all of its children.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="notifier">The notifier.</param>
		/// <param name="monitoredItem">The monitored item.</param>
		private void MonitoringStopped(RequestContext context, Notifier notifier, EventMonitoredItem monitoredItem)
		{
			bool lastReference = false;
			List<Notifier> children = null;
			List<IEventManager> remoteChildren = null;

			lock (m_lock)
			{
				// The guard keeps Refs from going negative when a stop has no matching start, and
				// in that case OnMonitoringStopped does not fire.
				if (notifier.Refs > 0)
				{
					notifier.Refs--;
					// OnMonitoringStopped fires only when the last active item goes away, for
					// example when Refs drops from 1 to 0.
					lastReference = notifier.Refs == 0;
				}

				if (notifier.Children != null)
				{
					children = new List<Notifier>(notifier.Children);
				}

				if (notifier.RemoteChildren != null)
				{
					remoteChildren = new List<IEventManager>(notifier.RemoteChildren);
				}
			}

			if (lastReference && m_callback != null)
			{
				try
				{
					m_callback.OnMonitoringStopped(notifier.NodeId, monitoredItem);
				}
				catch (Exception exception)
				{
					TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling OnMonitoringStopped on INotifierManagerCallback.");
				}
			}

			if (remoteChildren != null)
			{
				for (int ii = 0; ii < remoteChildren.Count; ii++)
				{
					try
					{
						remoteChildren[ii].EventMonitoringStopped(context, notifier.NodeId, monitoredItem.ItemHandle);
					}
					catch (Exception exception)
					{
						TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling MonitoringStopped on remote IEventManager.");
					}
				}
			}

			if (children != null)
			{
				for (int ii = 0; ii < children.Count; ii++)
				{
					MonitoringStopped(context, children[ii], monitoredItem);
				}
			}
		}

		/// <summary>
		/// Sends a condition refresh to the notifier and all of its children.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="notifier">The notifier.</param>
		/// <param name="itemHandle">The item handle.</param>
		/// <param name="callback">The callback.</param>
		private void ConditionRefresh(RequestContext context, Notifier notifier, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback)
		{
			if (m_callback != null)
			{
				try
				{
					m_callback.OnConditionRefresh(notifier.NodeId, itemHandle, callback);
				}
				catch (Exception exception)
				{
					TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling OnConditionRefresh on INotifierManagerCallback.");
				}
			}

			List<Notifier> children = null;
			List<IEventManager> remoteChildren = null;

			lock (m_lock)
			{
				if (notifier.Children != null)
				{
					children = new List<Notifier>(notifier.Children);
				}

				if (notifier.RemoteChildren != null)
				{
					remoteChildren = new List<IEventManager>(notifier.RemoteChildren);
				}
			}

			if (remoteChildren != null)
			{
				for (int ii = 0; ii < remoteChildren.Count; ii++)
				{
					try
					{
						remoteChildren[ii].ConditionRefresh(context, notifier.NodeId, itemHandle, callback);
					}
					catch (Exception exception)
					{
						TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling ConditionRefresh on remote IEventManager.");
					}
				}
			}

			if (children != null)
			{
				for (int ii = 0; ii < children.Count; ii++)
				{
					ConditionRefresh(context, children[ii], itemHandle, callback);
				}
			}
		}

		/// <summary>
		/// Reports an event to the monitored items of the notifier and all of its parents.
		/// </summary>
		/// <param name="notifier">The notifier.</param>
		/// <param name="e">The event.</param>
		private void ReportEvent(Notifier notifier, GenericEvent e)
		{
			List<Notifier> parents = null;
			List<EventMonitoredItem> monitoredItems = null;

			lock (m_lock)
			{
				if (notifier.Parents != null)
				{
					parents = new List<Notifier>(notifier.Parents);
				}

				if (notifier.MonitoredItems != null)
				{
					// The item list is copied so that item callbacks run outside the lock and can
					// add or remove items without breaking this loop.
					monitoredItems = new List<EventMonitoredItem>(notifier.MonitoredItems);
				}
			}

			if (monitoredItems != null)
			{
				for (int ii = 0; ii < monitoredItems.Count; ii++)
				{
					try
					{
						// Delivery always uses the server's default request context, because
						// events have no request of their own.
						monitoredItems[ii].Callback(m_server.DefaultRequestContext, monitoredItems[ii].ItemHandle, e, false);
					}
					catch (Exception exception)
					{
						TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling Callback on EventMonitoredItem.");
					}
				}
			}

			if (parents != null)
			{
				for (int ii = 0; ii < parents.Count; ii++)
				{
					Notifier parent = parents[ii];

					// A parent with no parents of its own is a root, so the event is also handed
					// to the server under that root's id.
					if (parent.Parents == null || parent.Parents.Count == 0)
					{
						try
						{
							m_server.ReportEvent(parent.NodeId, e);
						}
						catch (Exception exception)
						{
							TraceBase<TraceServerInternalModuleInfo>.Error(exception, "Unexpected error calling ReportEvent on ServerManager.");
						}
					}

					// The walk upward has no visited set, so a cycle in the parent links would
					// recurse without end.
					ReportEvent(parent, e);
				}
			}
		}
		#endregion

		#region Private Members
		private ServerManager m_server;
		private IEventManager m_eventManager;
		private INotifierManagerCallback m_callback;
		private Dictionary<UaBase.NodeId, Notifier> m_notifiers;
		private Dictionary<uint, EventMonitoredItem> m_monitoredItems;
		/// <summary>
		/// Guards m_notifiers, m_monitoredItems and every Notifier's lists and Refs; Notifier
		/// itself has no locking.
		/// </summary>
		private Object m_lock = new Object();

		/// <summary>
		/// Maintains information about a notifier.
		/// </summary>
		class Notifier : IFormattable
		{
			private NodeId m_nodeId;
			private int m_refs;
			private List<Notifier> m_parents;
			private List<Notifier> m_children;
			private List<IEventManager> m_remoteChildren;
			private List<EventMonitoredItem> m_monitoredItems;

			/// <summary>
			/// The id of the notifier.
			/// </summary>
			public NodeId NodeId
			{
				get { return m_nodeId; }
				set { m_nodeId = value; }
			}

			/// <summary>
			/// The number of active monitored items that reference the notifier.
			/// </summary>
			public int Refs
			{
				get { return m_refs; }
				set { m_refs = value; }
			}

			/// <summary>
			/// The parents of the notifier.
			/// </summary>
			public List<Notifier> Parents
			{
				get { return m_parents; }
				set { m_parents = value; }
			}

			/// <summary>
			/// The children of the notifier.
			/// </summary>
			public List<Notifier> Children
			{
				get { return m_children; }
				set { m_children = value; }
			}

			/// <summary>
			/// The children that are on a remote machine.
			/// </summary>
			public List<IEventManager> RemoteChildren
			{
				get { return m_remoteChildren; }
				set { m_remoteChildren = value; }
			}

			/// <summary>
			/// The monitored items for the notifier.
			/// </summary>
			public List<EventMonitoredItem> MonitoredItems
			{
				get { return m_monitoredItems; }
				set { m_monitoredItems = value; }
			}

			/// <summary>
			/// Returns the object as a string
			/// </summary>
			public override string ToString()
			{
				return ToString(null, null);
			}

			/// <summary>
			/// Format the object as a string.
			/// </summary>
			public string ToString(string format, IFormatProvider formatProvider)
			{
				if (m_nodeId != null)
				{
					return m_nodeId.ToString();
				}

				return String.Empty;
			}

			/// <summary>
			/// Adds a remote child.
			/// </summary>
			public void AddRemoteChild(IEventManager manager)
			{
				if (manager == null)
				{
					throw new ArgumentNullException("manager");
				}

				if (m_remoteChildren == null)
				{
					m_remoteChildren = new List<IEventManager>();
				}

				if (!m_remoteChildren.Contains(manager))
				{
					m_remoteChildren.Add(manager);
				}
			}

			/// <summary>
			/// Removes a remote child.
			/// </summary>
			public void RemoveRemoteChild(IEventManager manager)
			{
				if (manager == null)
				{
					throw new ArgumentNullException("manager");
				}

				if (m_remoteChildren != null)
				{
					m_remoteChildren.Remove(manager);
				}
			}

			/// <summary>
			/// Adds a child notifier.
			/// </summary>
			/// <param name="notifier">The notifier.</param>
			public void AddChild(Notifier notifier)
			{
				if (notifier == null)
				{
					throw new ArgumentNullException("notifier");
				}

				if (m_children == null)
				{
					m_children = new List<Notifier>();
				}

				for (int ii = 0; ii < m_children.Count; ii++)
				{
					// Children are matched by NodeId and not by reference, so a second Notifier
					// object with the same id is not added.
					if (notifier.NodeId == m_children[ii].NodeId)
					{
						return;
					}
				}

				m_children.Add(notifier);
			}

			/// <summary>
			/// Removes a child notifier.
			/// </summary>
			/// <param name="notifier">The notifier.</param>
			public void RemoveChild(Notifier notifier)
			{
				if (notifier == null)
				{
					throw new ArgumentNullException("notifier");
				}

				if (m_children == null)
				{
					return;
				}

				for (int ii = 0; ii < m_children.Count; ii++)
				{
					if (notifier.NodeId == m_children[ii].NodeId)
					{
						m_children.RemoveAt(ii);
						break;
					}
				}
			}

			/// <summary>
			/// Finds the notifier with the specified node id.
			/// </summary>
			/// <param name="nodeId">The node id to search for.</param>
			/// <returns>Null if the node id could not be found.</returns>
			public Notifier FindChild(NodeId nodeId)
			{
				return FindChild(nodeId, false, null);
			}

			/// <summary>
			/// Finds the notifier with the specified node id.
			/// </summary>
			/// <param name="nodeId">The node id to search for.</param>
			/// <param name="recursive">Whether to search recursively.</param>
			/// <returns>Null if the node id could not be found.</returns>
			public Notifier FindChild(NodeId nodeId, bool recursive)
			{
				return FindChild(nodeId, recursive, null);
			}

			/// <summary>
			/// Finds the notifier with the specified node id.
			/// </summary>
			/// <param name="nodeId">The node id to search for.</param>
			/// <param name="recursive">Whether to search recursively.</param>
			/// <param name="children">The set of children found previously.</param>
			/// <returns>Null if the node id could not be found.</returns>
			private Notifier FindChild(NodeId nodeId, bool recursive, List<NodeId> children)
			{
				if (NodeId.IsNull(nodeId))
				{
					throw new ArgumentNullException("nodeId");
				}

				// When the search is recursive, the visited list skips nodes already seen. The
				// first call passes null and the list is created lazily once it recurses.
				if (recursive && children != null)
				{
					if (children.Contains(NodeId))
					{
						return null;
					}

					children.Add(NodeId);
				}

				if (m_children != null)
				{
					for (int ii = 0; ii < m_children.Count; ii++)
					{
						if (m_children[ii].NodeId == nodeId)
						{
							return m_children[ii];
						}

						if (recursive)
						{
							// All branches below one node share a single visited list, so a node
							// reached through an earlier sibling is not searched again.
							List<NodeId> visited = children;

							if (visited == null)
							{
								visited = new List<NodeId>();
								visited.Add(NodeId);
							}

							Notifier notifier = m_children[ii].FindChild(nodeId, recursive, visited);

							if (notifier != null)
							{
								return notifier;
							}
						}
					}
				}

				return null;
			}

			/// <summary>
			/// Adds a parent notifier.
			/// </summary>
			/// <param name="notifier">The notifier.</param>
			public void AddParent(Notifier notifier)
			{
				if (notifier == null)
				{
					throw new ArgumentNullException("notifier");
				}

				if (m_parents == null)
				{
					m_parents = new List<Notifier>();
				}

				for (int ii = 0; ii < m_parents.Count; ii++)
				{
					// Parents are matched by NodeId, the same way as children.
					if (notifier.NodeId == m_parents[ii].NodeId)
					{
						return;
					}
				}

				m_parents.Add(notifier);
			}

			/// <summary>
			/// Removes a parent notifier.
			/// </summary>
			/// <param name="notifier">The notifier.</param>
			public void RemoveParent(Notifier notifier)
			{
				if (notifier == null)
				{
					throw new ArgumentNullException("notifier");
				}

				if (m_parents == null)
				{
					return;
				}

				for (int ii = 0; ii < m_parents.Count; ii++)
				{
					if (notifier.NodeId == m_parents[ii].NodeId)
					{
						m_parents.RemoveAt(ii);
						break;
					}
				}
			}

			/// <summary>
			/// Finds the notifier with the specified node id.
			/// </summary>
			/// <param name="nodeId">The node id to search for.</param>
			/// <returns>Null if the node id could not be found.</returns>
			public Notifier FindParent(NodeId nodeId)
			{
				return FindParent(nodeId, false, null);
			}

			/// <summary>
			/// Finds the notifier with the specified node id.
			/// </summary>
			/// <param name="nodeId">The node id to search for.</param>
			/// <param name="recursive">Whether to search recursively.</param>
			/// <returns>Null if the node id could not be found.</returns>
			public Notifier FindParent(NodeId nodeId, bool recursive)
			{
				return FindParent(nodeId, recursive, null);
			}

			/// <summary>
			/// Finds the notifier with the specified node id.
			/// </summary>
			/// <param name="nodeId">The node id to search for.</param>
			/// <param name="recursive">Whether to search recursively.</param>
			/// <param name="parents">The set of parents found previously.</param>
			/// <returns>Null if the node id could not be found.</returns>
			private Notifier FindParent(NodeId nodeId, bool recursive, List<NodeId> parents)
			{
				if (NodeId.IsNull(nodeId))
				{
					throw new ArgumentNullException("nodeId");
				}

				// This works like FindChild but walks upward, and a node already visited gives
				// null so that cycles end.
				if (recursive && parents != null)
				{
					if (parents.Contains(NodeId))
					{
						return null;
					}

					parents.Add(NodeId);
				}

				if (m_parents != null)
				{
					for (int ii = 0; ii < m_parents.Count; ii++)
					{
						if (m_parents[ii].NodeId == nodeId)
						{
							return m_parents[ii];
						}

						if (recursive)
						{
							List<NodeId> visited = parents;

							if (visited == null)
							{
								visited = new List<NodeId>();
								visited.Add(NodeId);
							}

							Notifier notifier = m_parents[ii].FindParent(nodeId, recursive, visited);

							if (notifier != null)
							{
								return notifier;
							}
						}
					}
				}

				return null;
			}
		}
		#endregion
	}
}
