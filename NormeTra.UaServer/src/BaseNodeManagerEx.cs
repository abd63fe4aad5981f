#region Using Directives

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using NormeTra.UaBase;
using Trace = NormeTra.UaBase.Trace;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// A class that provides additional virtual functions for managing nodes.
    /// </summary>
    public class BaseNodeManagerEx : BaseNodeManager
    {
        #region Private class NodeAttributeHandleEx ...
        /// <summary>
        /// The implementation of the NodeAttributeHandle class, used to get and hold additional information about the node.
        /// </summary>
        private class NodeAttributeHandleEx : NodeAttributeHandle
        {
            /// <summary>
            /// Wraps a handle from the base manager and copies its node data, type and user data,
            /// so the wrapped handle behaves like the original for base reads and access checks.
            /// </summary>
            public NodeAttributeHandleEx(NodeAttributeHandle handle)
                : base(handle.IOManager, handle.NodeManager, handle.UserAccessManager, handle.NodeId, handle.AttributeId)
            {
                this.NodeData = handle.NodeData;
                this.Type = handle.Type;
                this.UserData = handle.UserData;
            }

            /// <summary>
            /// The cache and subscriber list shared by every handle made for the same node and
            /// attribute; its own lock guards both.
            /// </summary>
            public ExternalDataSource DataSource { get; set; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes the node manager.
        /// </summary>
        /// <param name="server">The server manager.</param>
        /// <param name="namespaceUris">The namespace URIs.</param>
        public BaseNodeManagerEx(ServerManager server, params string[] namespaceUris)
            : base(server, namespaceUris)
        {
            // One data source per node id and attribute id, created on first lookup and kept for
            // the life of the manager, so handles from different requests share one cache.
            m_datasources = new Dictionary<NodeAttributeId, ExternalDataSource>();
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Handles a change in monitoring on a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle of the node.</param>
        /// <param name="oldSamplingInterval">The old sampling interval.</param>
        /// <param name="newSamplingInterval">The new sampling interval.</param>
        protected virtual void OnMonitoringChanged(RequestContext context, NodeAttributeHandle nodeHandle, double oldSamplingInterval, double newSamplingInterval)
        {
        }

        /// <summary>
        /// Reports the change in the value of a post encoded node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle of the node.</param>
        /// <param name="dv">The new value of the node.</param>
        protected virtual void ReportChange(RequestContext context, NodeAttributeHandle nodeHandle, DataValue dv)
        {
            // Handles not made by this class carry no cache, so for them the value is dropped
            // without error.
            NodeAttributeHandleEx nodeHandleEx = nodeHandle as NodeAttributeHandleEx;

            if (nodeHandleEx == null || nodeHandleEx.DataSource == null)
            {
                return;
            }

            // Writing the cache and notifying under the same lock keeps subscribers from seeing
            // values out of order against concurrent status reports or subscription changes.
            lock (nodeHandleEx.DataSource)
            {
                nodeHandleEx.DataSource.CachedValue = dv;
                ReportChange(context, nodeHandleEx, nodeHandleEx.DataSource.MonitoredItems, dv);
            }
        }

        /// <summary>
        /// Reports just the change in the status of a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle of the node.</param>
        /// <param name="status">The status of the node.</param>
        protected virtual void ReportStatusChange(RequestContext context, NodeAttributeHandle nodeHandle, StatusCode status)
        {
            NodeAttributeHandleEx nodeHandleEx = nodeHandle as NodeAttributeHandleEx;

            if (nodeHandleEx == null || nodeHandleEx.DataSource == null)
            {
                return;
            }

            lock (nodeHandleEx.DataSource)
            {
                // A fresh value is built rather than editing the cached one, since that object may
                // already have been passed to readers and callbacks.
                DataValue dv = new DataValue();

                dv.StatusCode = status;
                dv.ServerTimestamp = DateTime.UtcNow;

                // A good or uncertain status keeps the last value and its source time; a bad
                // status clears both, so clients never see stale data under a bad code.
                if (nodeHandleEx.DataSource.CachedValue != null && !status.IsBad())
                {
                    dv.WrappedValue = nodeHandleEx.DataSource.CachedValue.WrappedValue;
                    dv.SourceTimestamp = nodeHandleEx.DataSource.CachedValue.SourceTimestamp;
                }

                nodeHandleEx.DataSource.CachedValue = dv;
                ReportChange(context, nodeHandleEx, nodeHandleEx.DataSource.MonitoredItems, dv);
            }
        }

        /// <summary>
        /// Reports the change in the value of a given node with respect to an external data source.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle of the node.</param>
        /// <param name="monitoredItems">The monitored items of the node.</param>
        /// <param name="dv">The new value of the node.</param>
        private void ReportChange(RequestContext context, NodeAttributeHandleEx nodeHandle, ExternalDataSourceMonitoredItem[] monitoredItems, DataValue dv)
        {
            // Null means no item has subscribed yet, or the last one was removed.
            if (monitoredItems == null)
            {
                return;
            }

            // report data change.
            for (int ii = 0; ii < monitoredItems.Length; ii++)
            {
                ExternalDataSourceMonitoredItem monitoredItem = monitoredItems[ii];

                // Disabled items stay in the list so their mode can be switched back, but they get
                // no notifications.
                if (monitoredItem.MonitoringMode == MonitoringMode.Disabled)
                {
                    continue;
                }

                // Items without an index range or encoding share the same value object; only items
                // with one get their own converted copy.
                DataValue value = dv;

                if (!String.IsNullOrEmpty(monitoredItem.IndexRange) || !QualifiedName.IsNull(monitoredItem.DataEncoding))
                {
                    value = ApplyIndexRangeAndEncoding(nodeHandle, value, monitoredItem.IndexRange, monitoredItem.DataEncoding);
                }

                monitoredItem.Callback(context, monitoredItem.ItemHandle, value, true);
            }
        }
        #endregion

        #region Public Overrides
        /// <summary>
        /// Gets the handle for a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeId">The node ID.</param>
        /// <param name="attributeId">The attribute ID.</param>
        /// <param name="handle">The variable to be assigned to the node handle.</param>
        /// <returns><see cref="StatusCode"/>The status code of the operation.</returns>
        public override StatusCode GetNodeHandle(RequestContext context, NodeId nodeId, uint attributeId, out NodeAttributeHandle handle)
        {
            // get the existing handle.
            StatusCode status = base.GetNodeHandle(context, nodeId, attributeId, out handle);

            // do not override non-variable handles.
            if (status.IsBad() || (handle != null && handle.Type != VariableNodeType))
            {
                // Non-variable handles and failed lookups pass through unchanged, so only
                // variables get a data source.
                return status;
            }

            ExternalDataSource datasource = null;

            // look up the data source.
            lock (m_datasources)
            {
                // The key is node plus attribute, so different attributes of one variable each get
                // a separate cache.
                NodeAttributeId key = new NodeAttributeId(nodeId, attributeId);

                if (!m_datasources.TryGetValue(key, out datasource))
                {
                    // A source is made even when no value has been pushed yet; reads then report
                    // BadWaitingForInitialData until the first ReportChange.
                    m_datasources[key] = datasource = new ExternalDataSource();
                }
            }

            if (handle != null)
            {
                // create a new handle made from an existing handle.
                handle = new NodeAttributeHandleEx(handle);
                ((NodeAttributeHandleEx)handle).DataSource = datasource;
            }
            else
            {
                // Even here the data source has already been created and stored under the key.
                Trace.Warning("NodeAttributeHandle is null");
            }

            return status;
        }

        /// <summary>
        /// Handles a read.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle of the node.</param>
        /// <param name="indexRange">The index range.</param>
        /// <param name="dataEncoding">The name of the data encoding.</param>
        /// <returns>Returns a copy of the cached value.</returns>
        protected override DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            // check for extended handle.
            NodeAttributeHandleEx nodeHandleEx = nodeHandle as NodeAttributeHandleEx;

            // Handles without a data source fall back to the base read, which reads the stored
            // node.
            if (nodeHandleEx == null || nodeHandleEx.DataSource == null)
            {
                return base.Read(context, nodeHandle, indexRange, dataEncoding);
            }

            // The cache is read without taking the source lock; the reference itself is replaced
            // whole, not changed in place.
            DataValue value = nodeHandleEx.DataSource.CachedValue;

            // node does not have value yet - return BadWaitingForInitialData.
            if (value == null)
            {
                // Before any value is pushed, a read still succeeds at the service level but
                // carries this status and the current server time.
                value = new DataValue();
                value.StatusCode = StatusCodes.BadWaitingForInitialData;
                value.ServerTimestamp = DateTime.UtcNow;
            }

            //  apply index range and data encoding
            if (!String.IsNullOrEmpty(indexRange) || !QualifiedName.IsNull(dataEncoding))
            {
                value = ApplyIndexRangeAndEncoding(nodeHandle, value, indexRange, dataEncoding);
            }

            return value;
        }

        /// <summary>
        /// Initializes the monitoring of a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle of the monitored item.</param>
        /// <param name="settings">The settings of the monitored item.</param>
        /// <param name="callback">The callback to use when sending a notification to a client.</param>
        /// <returns>Returns the result of the monitoring.</returns>
        protected override DataMonitoringResult StartDataMonitoring(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            MonitoredItemCreateRequest settings,
            DataChangeEventHandler callback)
        {
            // check for extended handle.
            NodeAttributeHandleEx nodeHandleEx = itemHandle.NodeHandle as NodeAttributeHandleEx;

            // Handles from the base manager keep the base monitoring; the overrides below do the
            // same.
            if (nodeHandleEx == null)
            {
                return base.StartDataMonitoring(context, itemHandle, settings, callback);
            }

            // The read right is checked here, as this path skips the base start-monitoring code.
            if (!HasAccess(context, nodeHandleEx, UserAccessMask.Read))
            {
                return new DataMonitoringResult() { StatusCode = StatusCodes.BadUserAccessDenied };
            }

            DataMonitoringResult results = Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, settings.ItemToMonitor, settings.RequestedParameters, null);

            if (results.StatusCode.IsBad())
            {
                return results;
            }

            ExternalDataSource datasource = nodeHandleEx.DataSource;

            // Both values are -1 when nothing enabled is monitored; see GetMinSamplingInterval.
            double oldMinSamplingInterval = 0;
            double newMinSamplingInterval = 0;

            lock (datasource)
            {
                // The old minimum is taken under the same lock as the change, so the old and new
                // values compare the same list state.
                oldMinSamplingInterval = datasource.GetMinSamplingInterval();

                // process start monitoring request within the internal data source.
                newMinSamplingInterval = datasource.StartMonitoring(
                    itemHandle,
                    settings.ItemToMonitor.IndexRange,
                    settings.ItemToMonitor.DataEncoding,
                    settings.RequestedParameters.SamplingInterval,
                    settings.MonitoringMode,
                    callback);
            }

            // send initial value after monitoring.
            if (settings.MonitoringMode != MonitoringMode.Disabled)
            {
                // The first value is sent outside the lock, so a ReportChange running at the same
                // time may deliver a newer value before or after this one.
                DataValue value = datasource.CachedValue;

                // node does not have value yet - return BadWaitingForInitialData.
                if (value == null)
                {
                    value = new DataValue();
                    value.StatusCode = StatusCodes.BadWaitingForInitialData;
                    value.ServerTimestamp = DateTime.UtcNow;
                }

                //  apply index range and data encoding
                if (!String.IsNullOrEmpty(settings.ItemToMonitor.IndexRange) || !QualifiedName.IsNull(settings.ItemToMonitor.DataEncoding))
                {
                    value = ApplyIndexRangeAndEncoding(nodeHandleEx, value, settings.ItemToMonitor.IndexRange, settings.ItemToMonitor.DataEncoding);
                }

                // A new enabled item always gets one notification at once, even if only the
                // waiting status, so the client does not wait for the next push.
                callback(context, itemHandle, value, true);
            }

            // notify server of monitoring changes.
            if (oldMinSamplingInterval != newMinSamplingInterval)
            {
                // Runs only when the fastest rate really changes; for example, items at 500 and
                // 1000 ms plus a new one at 250 ms gives old 500, new 250.
                OnMonitoringChanged(context, nodeHandleEx, oldMinSamplingInterval, newMinSamplingInterval);
            }

            return results;
        }

        /// <summary>
        /// Modifies the monitoring of a node and validates the modification through the default rules.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle of the monitored item.</param>
        /// <param name="settings">The settings of the monitored item.</param>
        /// <returns>Returns the result of the monitoring.</returns>
        protected override DataMonitoringResult ModifyDataMonitoring(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            MonitoredItemModifyRequest settings)
        {
            // check for extended handle.
            NodeAttributeHandleEx nodeHandleEx = itemHandle.NodeHandle as NodeAttributeHandleEx;

            if (nodeHandleEx == null)
            {
                return base.ModifyDataMonitoring(context, itemHandle, settings);
            }

            // Item to monitor is null because modify cannot change the node, range or encoding,
            // only the parameters.
            DataMonitoringResult results = Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, null, settings.RequestedParameters, null);

            if (results.StatusCode.IsBad())
            {
                return results;
            }

            double oldMinSamplingInterval = 0;

            double newMinSamplingInterval = 0;

            lock (nodeHandleEx.DataSource)
            {
                oldMinSamplingInterval = nodeHandleEx.DataSource.GetMinSamplingInterval();
                newMinSamplingInterval = nodeHandleEx.DataSource.ModifyMonitoring(
                    itemHandle.MonitoredItemId,
                    settings.RequestedParameters.SamplingInterval);
            }

            // notify server of monitoring changes.
            if (oldMinSamplingInterval != newMinSamplingInterval)
            {
                // Adding, removing or disabling items changes the minimum, and so does raising the
                // rate of the fastest item.
                OnMonitoringChanged(context, nodeHandleEx, oldMinSamplingInterval, newMinSamplingInterval);
            }

            return results;
        }

        /// <summary>
        /// Stops the monitoring of a node and check for the correct item handle.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle of the monitored item.</param>
        /// <returns><see cref="StatusCode"/>The status code of the operation.</returns>
        protected override StatusCode? StopDataMonitoring(
            RequestContext context,
            MonitoredItemHandle itemHandle)
        {
            // check for extended handle.
            NodeAttributeHandleEx nodeHandleEx = itemHandle.NodeHandle as NodeAttributeHandleEx;

            if (nodeHandleEx == null)
            {
                return base.StopDataMonitoring(context, itemHandle);
            }

            // process stop monitoring request within the internal data source.
            double oldMinSamplingInterval = 0;
            double newMinSamplingInterval = 0;

            lock (nodeHandleEx.DataSource)
            {
                oldMinSamplingInterval = nodeHandleEx.DataSource.GetMinSamplingInterval();
                newMinSamplingInterval = nodeHandleEx.DataSource.StopMonitoring(itemHandle.MonitoredItemId);
            }

            if (oldMinSamplingInterval != newMinSamplingInterval)
            {
                OnMonitoringChanged(context, nodeHandleEx, oldMinSamplingInterval, newMinSamplingInterval);
            }

            // Good is returned even when the id is not in the list.
            return StatusCodes.Good;
        }

        /// <summary>
        /// Sets the monitoring mode of a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle of the monitored item.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <param name="parameters">The monitoring parameters.</param>
        /// <returns><see cref="StatusCode"/>The status code of the operation.</returns>
        protected override StatusCode? SetDataMonitoringMode(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            MonitoringMode monitoringMode,
            MonitoringParameters parameters)
        {
            // check for extended handle.
            NodeAttributeHandleEx nodeHandleEx = itemHandle.NodeHandle as NodeAttributeHandleEx;

            if (nodeHandleEx == null)
            {
                return base.SetDataMonitoringMode(context, itemHandle, monitoringMode, parameters);
            }

            // process set monitoring mode request within the internal data source.
            double oldMinSamplingInterval = 0;
            double newMinSamplingInterval = 0;

            lock (nodeHandleEx.DataSource)
            {
                oldMinSamplingInterval = nodeHandleEx.DataSource.GetMinSamplingInterval();
                newMinSamplingInterval = nodeHandleEx.DataSource.SetMonitoringMode(itemHandle.MonitoredItemId, monitoringMode);
            }

            // Unlike the other paths, this notifies only when monitoring goes from none enabled to
            // some enabled; disabling the last item, or any change that only moves the minimum, is
            // not reported.
            if (oldMinSamplingInterval == -1 && newMinSamplingInterval != -1)
            {
                OnMonitoringChanged(context, nodeHandleEx, oldMinSamplingInterval, newMinSamplingInterval);
            }

            return StatusCodes.Good;
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// Handle type of pushed external nodes, which get a data source.
        /// </summary>
        private const uint VariableNodeType = NodeHandleType.ExternalPush;
        private Dictionary<NodeAttributeId, ExternalDataSource> m_datasources;
        #endregion
    }

    /// <summary>
    /// A class that holds the monitoring settings of a monitored item.
    /// </summary>
    public class ExternalDataSourceMonitoredItem
    {
        #region Public Fields
        /// <summary>
        /// Gets and sets the handle of the monitored item within the data source.
        /// </summary>
        public MonitoredItemHandle ItemHandle;

        /// <summary>
        /// Gets and sets the range of the index within the data source.
        /// </summary>
        public string IndexRange;

        /// <summary>
        /// Gets and sets the name of the data encoding within the data source.
        /// </summary>
        public QualifiedName DataEncoding;

        /// <summary>
        /// Gets and sets the sampling interval within the data source.
        /// </summary>
        public double SamplingInterval;

        /// <summary>
        /// Gets and sets the monitoring mode within the data source.
        /// </summary>
        public MonitoringMode MonitoringMode;

        /// <summary>
        /// Gets and sets the callback to use when sending a notification to a client.
        /// </summary>
        public DataChangeEventHandler Callback;
        #endregion
    }

    /// <summary>
    /// A class that acts as the data source for a node.
    /// </summary>
    public class ExternalDataSource
    {
        #region Auto-Implemented Public Properties
        /// <summary>
        /// Gets and sets a submitted value to copy from.
        /// </summary>
        public DataValue CachedValue { get; set; }

        /// <summary>
        /// Gets and sets the monitored items that this data source can cover.
        /// </summary>
        public ExternalDataSourceMonitoredItem[] MonitoredItems { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes the monitoring of a node.
        /// </summary>
        /// <param name="itemHandle">The handle of the monitored item.</param>
        /// <param name="indexRange">The index range.</param>
        /// <param name="dataEncoding">The data encoding.</param>
        /// <param name="samplingInterval">The sampling interval.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <param name="callback">The callback to use when sending a notification to a client.</param>
        /// <returns>Returns the new sampling interval.</returns>
        public virtual double StartMonitoring(MonitoredItemHandle itemHandle, string indexRange, QualifiedName dataEncoding, double samplingInterval, MonitoringMode monitoringMode, DataChangeEventHandler callback)
        {
            // save monitoring request.
            ExternalDataSourceMonitoredItem monitoredItem = new ExternalDataSourceMonitoredItem();

            monitoredItem.ItemHandle = itemHandle;
            monitoredItem.IndexRange = indexRange;
            monitoredItem.DataEncoding = dataEncoding;
            monitoredItem.SamplingInterval = samplingInterval;
            monitoredItem.MonitoringMode = monitoringMode;
            monitoredItem.Callback = callback;

            // update monitoring item list.
            ExternalDataSourceMonitoredItem[] monitoredItems = null;

            // The list is copied into a new array on every change, never grown in place, so a loop
            // that took the old array keeps a stable snapshot.
            if (MonitoredItems == null)
            {
                monitoredItems = new ExternalDataSourceMonitoredItem[1];
            }
            else
            {
                monitoredItems = new ExternalDataSourceMonitoredItem[MonitoredItems.Length + 1];
                MonitoredItems.CopyTo(monitoredItems, 0);
            }

            // New items go at the end, so notifications keep the order in which items were added.
            monitoredItems[monitoredItems.Length - 1] = monitoredItem;

            MonitoredItems = monitoredItems;

            // return the new setting.
            return GetMinSamplingInterval();
        }

        /// <summary>
        /// Modifies the monitoring of a node.
        /// </summary>
        /// <param name="monitoredItemId">The id of the monitored item.</param>
        /// <param name="samplingInterval">The sampling interval.</param>
        /// <returns>Returns the new sampling interval.</returns>
        public virtual double ModifyMonitoring(uint monitoredItemId, double samplingInterval)
        {
            if (MonitoredItems != null)
            {
                for (int ii = 0; ii < MonitoredItems.Length; ii++)
                {
                    // store new sampling rate.
                    if (MonitoredItems[ii].ItemHandle.MonitoredItemId == monitoredItemId)
                    {
                        // Only the first matching id is changed; ids are taken as unique in one
                        // list.
                        MonitoredItems[ii].SamplingInterval = samplingInterval;
                        break;
                    }
                }
            }

            // return the new setting.
            return GetMinSamplingInterval();
        }

        /// <summary>
        /// Sets the monitoring mode of a node and returns the new minimal sampling interval.
        /// </summary>
        /// <param name="monitoredItemId">The id of the monitored item.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <returns>Returns the new sampling interval.</returns>
        public virtual double SetMonitoringMode(uint monitoredItemId, MonitoringMode monitoringMode)
        {
            if (MonitoredItems != null)
            {
                for (int ii = 0; ii < MonitoredItems.Length; ii++)
                {
                    // store new monitoring mode.
                    if (MonitoredItems[ii].ItemHandle.MonitoredItemId == monitoredItemId)
                    {
                        MonitoredItems[ii].MonitoringMode = monitoringMode;
                        break;
                    }
                }
            }

            // return the new setting.
            return GetMinSamplingInterval();
        }

        /// <summary>
        /// Stops the monitoring of a node and returns the new sampling interval.
        /// </summary>
        /// <param name="monitoredItemId">The id of the monitored item.</param>
        /// <returns>Returns the new sampling interval.</returns>
        public virtual double StopMonitoring(uint monitoredItemId)
        {
            if (MonitoredItems != null)
            {
                for (int ii = 0; ii < MonitoredItems.Length; ii++)
                {
                    // update monitoring list monitored by data source
                    if (MonitoredItems[ii].ItemHandle.MonitoredItemId == monitoredItemId)
                    {
                        ExternalDataSourceMonitoredItem[] monitoredItems = null;

                        // When the last item is removed the list becomes null rather than empty,
                        // which the null checks elsewhere expect.
                        if (MonitoredItems.Length > 1)
                        {
                            monitoredItems = new ExternalDataSourceMonitoredItem[MonitoredItems.Length - 1];

                            if (ii > 0)
                            {
                                Array.Copy(MonitoredItems, 0, monitoredItems, 0, ii);
                            }

                            if (ii < MonitoredItems.Length - 1)
                            {
                                // Copies the items after the removed one down by one; for 4 items
                                // with ii = 1 that is 2 items, positions 2..3 into 1..2.
                                Array.Copy(MonitoredItems, ii + 1, monitoredItems, ii, monitoredItems.Length - ii);
                            }
                        }

                        this.MonitoredItems = monitoredItems;
                        break;
                    }
                }
            }

            // return the new setting.
            return GetMinSamplingInterval();
        }

        /// <summary>
        /// Gets the minimum sampling interval of the enabled monitored items of a node.
        /// </summary>
        /// <returns>Returns the minimum sampling interval, or -1 if no monitored item is enabled.</returns>
        public double GetMinSamplingInterval()
        {
            // -1 marks "nothing enabled". A real interval of -1 would look the same.
            double result = -1;

            if (MonitoredItems != null)
            {
                for (int ii = 0; ii < MonitoredItems.Length; ii++)
                {
                    if (MonitoredItems[ii].MonitoringMode != MonitoringMode.Disabled)
                    {
                        // The first enabled item seeds the result, so a real 0 interval is kept
                        // and not mistaken for the marker.
                        if (result == -1)
                        {
                            result = MonitoredItems[ii].SamplingInterval;
                        }
                        else
                        {
                            result = Math.Min(MonitoredItems[ii].SamplingInterval, result);
                        }
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
