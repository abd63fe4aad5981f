/*
 * Keeps a hierarchy of event notifiers keyed by NodeId and a table of event monitored items keyed
 * by monitored item id, and routes subscription changes and events through that hierarchy. The
 * public methods do their bookkeeping under m_lock, then release it before calling the private
 * recursive walkers, which reach INotifierManagerCallback, remote IEventManager children and
 * subscriber callbacks. Notifiers must be registered with AddNotifier before remote children,
 * monitored items, refreshes or events for them take effect, because those calls look the id up
 * and do nothing when it is missing. The server FilterManager reference count for an item's
 * EventFilter is raised when the item starts on a known notifier and lowered when it stops there.
 */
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
        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="server">The server manager.</param>
        /// <param name="eventManager">The event manager.</param>
        /// <param name="callback">The callback interface.</param>
        public NotifierManager(
            ServerManager server,
            IEventManager eventManager,
            INotifierManagerCallback callback)
		{
            m_server = server;
            m_eventManager = eventManager;
            // With no explicit callback, the event manager is used as the callback if it
            // implements INotifierManagerCallback; otherwise m_callback stays null and the walkers
            // skip every OnMonitoring and OnConditionRefresh call.
            m_callback = (callback != null) ? callback : eventManager as INotifierManagerCallback;
            m_monitoredItems = new Dictionary<uint, EventMonitoredItem>();
            m_notifiers = new Dictionary<NodeId, Notifier>();
        }

        /// <summary>
        /// Adds a notifier.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="parentNotifierIds">The parent notifier ids.</param>
        public void AddNotifier(NodeId notifierId, IList<NodeId> parentNotifierIds)
        {
			if (NodeId.IsNull(notifierId))
			{
				throw new ArgumentNullException("notifierId");
			}

            lock (m_lock)
            {
                Notifier notifier = null;

                // Calling AddNotifier again for an existing id reuses that entry, so its existing
                // links and monitored items are kept and the new parents are added to them.
                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    notifier = m_notifiers[notifierId] = new Notifier();
                    notifier.NodeId = notifierId;
                }

                if (parentNotifierIds != null && parentNotifierIds.Count > 0)
                {
                    for (int ii = 0; ii < parentNotifierIds.Count; ii++)
                    {
                        if (NodeId.IsNull(parentNotifierIds[ii]))
                        {
                            continue;
                        }

                        Notifier parent = null;

                        // A parent that is not yet registered gets an empty entry here, so
                        // children can be registered before their parents; a later AddNotifier for
                        // that parent id then reuses this entry.
                        if (!m_notifiers.TryGetValue(parentNotifierIds[ii], out parent))
                        {
                            parent = m_notifiers[parentNotifierIds[ii]] = new Notifier();
                            parent.NodeId = parentNotifierIds[ii];
                        }

                        // Links are kept in both directions because events travel up through
                        // Parents and monitoring travels down through Children; AddChild and
                        // AddParent skip an id already present, so repeated registration adds no
                        // duplicates.
                        parent.AddChild(notifier);
                        notifier.AddParent(parent);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Removes a notifier.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        public void RemoveNotifier(NodeId notifierId)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            lock (m_lock)
            {
                Notifier notifier = null;

                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    return;
                }

                // Only the neighbours' back-links are cut below; the removed Notifier's own
                // Parents and Children lists are left as they are.
                m_notifiers.Remove(notifierId);

                // remove from children.
                if (notifier.Children != null)
                {
                    for (int ii = 0; ii < notifier.Children.Count; ii++)
                    {
                        notifier.Children[ii].RemoveParent(notifier);
                    }
                }

                // remove from parent.
                if (notifier.Parents != null)
                {
                    for (int ii = 0; ii < notifier.Parents.Count; ii++)
                    {
                        notifier.Parents[ii].RemoveChild(notifier);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Adds a remote notifier.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="manager">The manager.</param>
        public void AddNotifier(NodeId notifierId, IEventManager manager)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            lock (m_lock)
            {
                Notifier notifier = null;

                // Remote children attach only to a notifier that is already registered; for an
                // unknown id the manager is dropped without error.
                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    return;
                }

                // AddRemoteChild ignores a manager already in the list, so the same manager
                // receives each forwarded call once per notifier.
                notifier.AddRemoteChild(manager);
            }
        }

        /// <summary>
        /// Removes a notifier.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="manager">The manager.</param>
        public void RemoveNotifier(NodeId notifierId, IEventManager manager)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            lock (m_lock)
            {
                Notifier notifier = null;

                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    return;
                }

                notifier.RemoveRemoteChild(manager);
            }
        }

        /// <summary>
        /// Checks if the specified notifier is for the specified source.
        /// </summary>
        /// <param name="notifierHandle">The notifier handle.</param>
        /// <param name="sourceId">The source id.</param>
        /// <returns>True if the notifier is for the source.</returns>
        public bool IsNotifierForSource(NotifierHandle notifierHandle, NodeId sourceId)
        {
            if (NodeId.IsNull(sourceId))
            {
                throw new ArgumentNullException("sourceId");
            }

            if (notifierHandle == null)
            {
                throw new ArgumentNullException("notifierHandle");
            }

            // check shortcuts.
            if (notifierHandle.NodeId == ObjectIds.Server || notifierHandle.NodeId == sourceId)
            {
                return true;
            }

            lock (m_lock)
            {
                // find the node in the hierarchy.
                Notifier notifier = null;

                // The source must itself be registered as a notifier; a source with no entry is
                // reported as not belonging to any notifier other than the shortcuts above.
                if (!m_notifiers.TryGetValue(sourceId, out notifier))
                {
                    return false;
                }

                // The recursive search climbs all ancestors. Example: Area1 is parent of Area2,
                // which is parent of Source; searching from Source for Area1 misses among Source's
                // parents, recurses into Area2 and finds Area1 there. The visited list stops the
                // search from looping on cycles.
                var parentNotifier = notifier.FindParent(notifierHandle.NodeId, true);
                if (parentNotifier != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a monitored item for a notifier.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="callback">The callback.</param>
        public void AddMonitoredItem(
            RequestContext context,
            NodeId notifierId,
            MonitoredItemHandle itemHandle,
            MonitoringMode monitoringMode,
            MonitoringParameters parameters,
            EventNotificationEventHandler callback)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (itemHandle == null)
            {
                throw new ArgumentNullException("itemHandle");
            }

            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            var notifier = default(Notifier);
            var monitoredItem = default(EventMonitoredItem);

            lock (m_lock)
            {
                // A second add with an id already present is ignored, so the first item's mode,
                // parameters and callback stay in effect.
                if (m_monitoredItems.ContainsKey(itemHandle.MonitoredItemId))
                {
                    return;
                }

                monitoredItem = new EventMonitoredItem(itemHandle, monitoringMode, parameters, callback);

                // An item for an unknown notifier is still stored in m_monitoredItems but is not
                // attached to any notifier and not started, so later modify, mode and remove calls
                // find it by id without propagating anything.
                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    notifier = null;
                }
                else
                {
                    if (notifier.MonitoredItems == null)
                    {
                        notifier.MonitoredItems = new List<EventMonitoredItem>();
                    }

                    notifier.MonitoredItems.Add(monitoredItem);
                }

                m_monitoredItems[itemHandle.MonitoredItemId] = monitoredItem;
            }

            // Disabled items are registered but not started. MonitoringStarted raises Refs on the
            // notifier and every descendant and calls OnMonitoringStarted only on those whose
            // count goes from 0 to 1, so a second item on the same notifier only increments the
            // count.
            if (monitoringMode != MonitoringMode.Disabled && notifier != null)
            {
                // This increment is balanced by the decrements in RemoveMonitoredItem and in
                // SetMonitoringMode when the item is disabled.
                m_server.FilterManager.UpdateReferenceCount(ExtensionObject.GetObject<EventFilter>(monitoredItem.Parameters.Filter), true);
                MonitoringStarted(context, notifier, monitoredItem);
            }
        }

        /// <summary>
        /// Modifies a monitored item for a notifier.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="parameters">The parameters.</param>
        public void ModifyMonitoredItem(
            RequestContext context,
            NodeId notifierId,
            MonitoredItemHandle itemHandle,
            MonitoringParameters parameters)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (itemHandle == null)
            {
                throw new ArgumentNullException("itemHandle");
            }

            var notifier = default(Notifier);
            var monitoredItem = default(EventMonitoredItem);
            var oldFilter = default(EventFilter);

            lock (m_lock)
            {
                if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out monitoredItem))
                {
                    return;
                }

                // The old filter is read before the parameters are replaced, so its count can
                // still be released after the new filter's count is raised.
                oldFilter = ExtensionObject.GetObject<EventFilter>(monitoredItem.Parameters.Filter);

                monitoredItem.Parameters = parameters;

                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    notifier = null;
                }
            }

            // A Disabled item gets its new parameters, but no counts change and nothing
            // propagates, which matches the add path where a Disabled item took no filter
            // reference.
            if (monitoredItem.MonitoringMode != MonitoringMode.Disabled && notifier != null)
            {
                // The new count is raised before the old one is lowered, so a filter shared by the
                // old and new parameters never has its count lowered first.
                m_server.FilterManager.UpdateReferenceCount(ExtensionObject.GetObject<EventFilter>(monitoredItem.Parameters.Filter), true);
                m_server.FilterManager.UpdateReferenceCount(oldFilter, false);
                // MonitoringModified calls OnMonitoringModified on the notifier and every
                // descendant whatever their Refs, and forwards the new parameters to remote
                // children.
                MonitoringModified(context, notifier, monitoredItem);
            }
        }

        /// <summary>
        /// Removes a monitored item for a notifier.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        public void RemoveMonitoredItem(
            RequestContext context,
            NodeId notifierId,
            MonitoredItemHandle itemHandle)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (itemHandle == null)
            {
                throw new ArgumentNullException("itemHandle");
            }

            var notifier = default(Notifier);
            var monitoredItem = default(EventMonitoredItem);

            lock (m_lock)
            {
                if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out monitoredItem))
                {
                    return;
                }

                // Cleared under the lock, so a ReportEvent pass that copied the item list earlier
                // finds a null callback for this item; invoking it fails inside ReportEvent's try
                // block, where the error is traced instead of reaching the subscriber.
                monitoredItem.Callback = null;

                m_monitoredItems.Remove(itemHandle.MonitoredItemId);

                if (m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    if (notifier.MonitoredItems != null)
                    {
                        notifier.MonitoredItems.Remove(monitoredItem);
                    }
                }
            }

            // Only items that were started are stopped, keeping Refs and the filter counts
            // balanced. MonitoringStopped decrements Refs, never below zero, and calls
            // OnMonitoringStopped on each notifier whose count reaches zero.
            if (monitoredItem.MonitoringMode != MonitoringMode.Disabled && notifier != null)
            {
                m_server.FilterManager.UpdateReferenceCount(ExtensionObject.GetObject<EventFilter>(monitoredItem.Parameters.Filter), false);
                MonitoringStopped(context, notifier, monitoredItem);
            }
        }

        /// <summary>
        /// Sets the monitoring mode.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        public void SetMonitoringMode(
            RequestContext context,
            NodeId notifierId,
            MonitoredItemHandle itemHandle,
            MonitoringMode monitoringMode)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (itemHandle == null)
            {
                throw new ArgumentNullException("itemHandle");
            }

            var modeChanged = false;
            var notifier = default(Notifier);
            var monitoredItem = default(EventMonitoredItem);

            lock (m_lock)
            {
                if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out monitoredItem))
                {
                    return;
                }

                // True only when the mode crosses the Disabled boundary. Switching between two
                // modes other than Disabled gives false, so MonitoringStarted is not run again and
                // Refs is not incremented twice for the same item.
                modeChanged =
                    (monitoringMode == MonitoringMode.Disabled && monitoredItem.MonitoringMode != MonitoringMode.Disabled) ||
                    (monitoringMode != MonitoringMode.Disabled && monitoredItem.MonitoringMode == MonitoringMode.Disabled);

                // The mode is stored even when the notifier is unknown, so a later
                // RemoveMonitoredItem sees the current mode when it decides whether to stop the
                // item.
                monitoredItem.MonitoringMode = monitoringMode;

                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    notifier = null;
                }
            }

            if (modeChanged && notifier != null)
            {
                if (monitoringMode != MonitoringMode.Disabled)
                {
                    m_server.FilterManager.UpdateReferenceCount(ExtensionObject.GetObject<EventFilter>(monitoredItem.Parameters.Filter), true);
                    MonitoringStarted(context, notifier, monitoredItem);
                }
                else
                {
                    m_server.FilterManager.UpdateReferenceCount(ExtensionObject.GetObject<EventFilter>(monitoredItem.Parameters.Filter), false);
                    MonitoringStopped(context, notifier, monitoredItem);
                }
            }
        }

        /// <summary>
        /// Sends a condition refresh.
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
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (itemHandle == null)
            {
                throw new ArgumentNullException("itemHandle");
            }

            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            Notifier notifier = null;

            lock (m_lock)
            {
                // A refresh for an unregistered notifier is dropped without calling the callback.
                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    return;
                }
            }

            // The walker calls OnConditionRefresh on the notifier and each descendant whatever
            // their Refs, and forwards the refresh to every remote child along the way.
            ConditionRefresh(context, notifier, itemHandle, callback);
        }

        /// <summary>
        /// Reports an event for a monitored item.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="e">The event.</param>
        public void ReportEvent(NodeId notifierId, GenericEvent e)
        {
            if (NodeId.IsNull(notifierId))
            {
                throw new ArgumentNullException("notifierId");
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            Notifier notifier = null;

            lock (m_lock)
            {
                // An event for an unregistered notifier is dropped without error.
                if (!m_notifiers.TryGetValue(notifierId, out notifier))
                {
                    return;
                }
            }

            // Delivery goes upward: items on this notifier first, then each parent in turn. A
            // parent with no parents of its own also passes the event to the server's ReportEvent.
            // Example: with Source under Area and Area a root, Source's items receive it, then the
            // server gets it for Area, then Area's items receive it.
            ReportEvent(notifier, e);
        }
    }
}
