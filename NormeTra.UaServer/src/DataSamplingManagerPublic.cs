/*
 * Public entry points that add, change and remove monitored items. Each one takes the lock,
 * updates the item index and the item's group, then recomputes that group's schedule. Only
 * starting and stopping can change the number of groups, so only they also start or stop the
 * polling thread. The session hooks do nothing.
 */
using System;
using System.Collections.Generic;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public partial class DataSamplingManager : IDisposable
    {
        #region Constructors

        /// <summary>
        /// The minimum interval is fixed at 100 here, and the dictionaries are created once and
        /// never replaced.
        /// </summary>
        public DataSamplingManager(ServerManager server)
        {
            m_server = server;
            m_minimumSamplingInterval = 100;
            m_groups = new Dictionary<MonitoringGroupId, MonitoringGroup>();
            m_items = new Dictionary<uint, MonitoringGroupItem>();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Finds or creates the group for the caller's locales and user and the handle's I/O
        /// manager, then adds the item. It returns the item's requested interval, not the group's
        /// clamped one: a request of 20 returns 20 even though the group samples at 100.
        /// </summary>
        public double StartMonitoring(
            RequestContext context, 
            MonitoredItemHandle handle,
            MonitoredItemCreateRequest request,
            DataChangeEventHandler callback)
        {
            lock (m_lock)
            {
                MonitoringGroupId groupId = new MonitoringGroupId(context, handle.IOManager);

                MonitoringGroup group = null;

                if (!m_groups.TryGetValue(groupId, out group))
                {
                    m_groups[groupId] = group = new MonitoringGroup(groupId);
                }

                MonitoringGroupItem item = new MonitoringGroupItem(group, handle, callback, request);

                group.Items.Add(item);

                m_items[handle.MonitoredItemId] = item;

                UpdateGroupSampleTime(group);
                CheckPollingThreadState();

                return item.SamplingInterval;
            }
        }

        /// <summary>
        /// An unknown id gets its requested interval echoed back and nothing changes. Otherwise the
        /// group interval is recomputed from all of its items, so lowering one item's interval can
        /// speed up the whole group.
        /// </summary>
        public double ModifyMonitoring(
            RequestContext context, 
            MonitoredItemHandle handle,
            MonitoredItemModifyRequest request)
        {
            lock (m_lock)
            {
                MonitoringGroupItem item = null;

                if (!m_items.TryGetValue(handle.MonitoredItemId, out item))
                {
                    return request.RequestedParameters.SamplingInterval;
                }

                item.Modify(request);
                
                UpdateGroupSampleTime(item.Group);

                return item.SamplingInterval;
            }
        }

        /// <summary>
        /// Disabling every item can set the group's NextSample to Int64.MaxValue. Re-enabling one
        /// restores a finite schedule counted from LastSample.
        /// </summary>
        public void SetMonitoringMode(RequestContext context, MonitoredItemHandle item, MonitoringMode monitoringMode)
        {
            lock (m_lock)
            {
                MonitoringGroupItem groupItem = null;

                if (!m_items.TryGetValue(item.MonitoredItemId, out groupItem))
                {
                    return;
                }
                groupItem.MonitoringMode = monitoringMode;
                UpdateGroupSampleTime(groupItem.Group);
            }
        }

        /// <summary>
        /// Removes the item from the index and from its group, drops the group once it is empty,
        /// and stops the thread when no groups remain. Unknown ids are ignored.
        /// </summary>
        public void StopMonitoring(RequestContext context, MonitoredItemHandle item)
        {
            lock (m_lock)
            {
                MonitoringGroupItem groupItem = null;

                if (!m_items.TryGetValue(item.MonitoredItemId, out groupItem))
                {
                    return;
                }

                m_items.Remove(item.MonitoredItemId);

                MonitoringGroup group = groupItem.Group;

                group.Remove(groupItem);

                if (group.Items.Count == 0)
                {
                    m_groups.Remove(group.Id);
                }

                UpdateGroupSampleTime(group);
                CheckPollingThreadState();
            }
        }
        #endregion

        #region Session Management
        /// <summary>
        /// Called when a session is activated.
        /// </summary>
        /// <param name="session">The session.</param>
        public void SessionActivated(Session session)
        {
        }

        /// <summary>
        /// Called when a session is closed.
        /// </summary>
        /// <param name="session">The session.</param>
        public void SessionClosed(Session session)
        {
        }
        #endregion
    }
}
