using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	public class MonitoredItem 
    {
        #region Public Methods

        /// <summary>
        /// Creates an uninitialized monitored item.
        /// </summary>
        public MonitoredItem(
            RequestContext context,
            TimestampsToReturn timestampsToReturn,
            MonitoringMode monitoringMode,
            uint clientHandle,
            uint queueSize,
            bool discardOldest)            
        {  		
			if (context == null) throw new ArgumentNullException("context");

            m_server = context.Server;
            m_session = context.Session;
            m_monitoringMode = monitoringMode; 
			m_timestampsToReturn = timestampsToReturn;
			m_clientHandle = clientHandle;
			m_queueSize = queueSize;
			m_discardOldest = discardOldest;
            m_nextSamplingTime = 0;

            // create the queue.
            InitializeQueue();
        }

        /// <summary>
        /// Gets the Id assigned to the monitored item.
        /// </summary>
        public uint Id
		{
			// The id is 0 until CreationComplete stores the item handle.
			get 
			{
				if (m_itemHandle != null)
				{
					return m_itemHandle.MonitoredItemId;	
				}
				return 0;
			}
		}

        /// <summary>
        /// Gets the item handle for the monitored item.
        /// </summary>
        /// <value>The item handle.</value>
        public MonitoredItemHandle ItemHandle
        {
            get
            {
                return m_itemHandle;
            }
        }

        /// <summary>
        /// Determines whether this instance is an event item.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is an event item; otherwise, <c>false</c>.
        /// </returns>
        public bool IsEventItem
        {
            get
            {
                return m_eventFilter != null;
            }
        }

        /// <summary>
        /// Gets the client handle.
        /// </summary>
        public uint ClientHandle
        {
            get
            {
                return m_clientHandle;
            }
        }


        /// <summary>
        /// Gets the monitoring mode.
        /// </summary>
        public NormeTra.UaBase.MonitoringMode MonitoringMode
        {
            get
            {
                return m_monitoringMode;
            }
        }

        /// <summary>
        /// Gets the monitoring parameters.
        /// </summary>
        public MonitoringParameters GetMonitoringParameters()
        {
            MonitoringParameters parameters = new MonitoringParameters();

            parameters.SamplingInterval = m_samplingInterval;
            parameters.QueueSize = m_queueSize;
            parameters.DiscardOldest = m_discardOldest;
            parameters.ClientHandle = m_clientHandle;

            // Only one filter is reported, checked in this order: event, data change, aggregate.
            if (m_eventFilter != null)
            {
                parameters.Filter = new ExtensionObject(m_eventFilter);
            }
            else if (m_dataChangeFilter != null)
            {
                parameters.Filter = new ExtensionObject(m_dataChangeFilter);
            }
            else if (m_aggregateFilter != null)
            {
                parameters.Filter = new ExtensionObject(m_aggregateFilter);
            }

            return parameters;
        }

        /// <summary>
        /// Determines whether the monitored item is ready to publish.
        /// </summary>
        public bool IsReadyToPublish
        {
            get
            {
                // A calculator whose interval end has passed makes the item ready before every
                // other check, including disabled mode and the sampling gate.
                if (m_calculator != null && m_calculator.HasEndTimePassed(DateTime.UtcNow))
                {
                    return true;
                }

                // check if no new data available to publish.
                if (!m_readyToPublish)
                {
                    return false;
                }

                // check if the item has been triggered.
                if (m_monitoringMode != MonitoringMode.Disabled && m_triggered)
                {
                    return true;
                }

                // check if the item is reporting.
                if (m_monitoringMode != MonitoringMode.Reporting)
                {
                    return false;
                }

                // check if samples are being generated.
                if (m_samplingInterval > 0)
                {
                    long ticks = Utils.GetTickCount();

                    if (m_nextSamplingTime > ticks)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is deleted.
        /// </summary>
        /// <value><c>true</c> if deleted; otherwise, <c>false</c>.</value>
        public bool Deleted
        {
            get
            {
                return this.m_deleted;
            }
            set
            {
                this.m_deleted = value;
            }
        }


        /// <summary>
        /// Sets the triggered flag.
        /// </summary>
        public bool SetTriggered()
        {
            this.m_triggered = true;
            return true;
        }

        /// <summary>
        /// Gets the triggered items.
        /// </summary>
        /// <value>The triggered items.</value>
        public List<MonitoredItem> TriggeredItems
        {
            get
            {
                return m_triggeredItems;
            }

            set
            {
                m_triggeredItems = value;
            }
        }


        /// <summary>
        /// Sets the monitoring mode.
        /// </summary>
        public MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode)
        {
            lock (m_lock)
            {
                // update the monitoring mode.
                MonitoringMode oldMonitoringMode = m_monitoringMode;

                // Setting the same mode does nothing and returns that mode.
                if (oldMonitoringMode == monitoringMode)
                {
                    return oldMonitoringMode;
                }

                // On leaving Disabled, the sample time restarts from now, so the first publish
                // isn't gated by a schedule set before disabling.
                if (oldMonitoringMode == MonitoringMode.Disabled &&
                    m_samplingInterval > 0)
                {
                    m_nextSamplingTime = Utils.GetTickCount();
                }

                m_monitoringMode = monitoringMode;

                // discard any pending notifications if disabled.
                if (monitoringMode == MonitoringMode.Disabled)
                {
                    m_readyToPublish = false;
                    m_triggered = false;
                    m_lastValue = null;
                }

                // recreate queue based on the new monitoring mode.
                InitializeQueue();

                return oldMonitoringMode;
            }
        }

        /// <summary>
        /// Publishes any available notifications.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifications">A queue to place any available notifications.</param>
        /// <returns>True if no notifications are available.</returns>
        public bool Publish(   
            RequestContext context,
            Queue<MonitoredItemNotification> notifications)         
        {
            if (context == null) throw new ArgumentNullException("context");
            if (notifications == null) throw new ArgumentNullException("notifications");

            lock (m_lock)
            {
                // check for an event filter
                if (m_eventFilter != null)
                {
                    return false;
                }

                // check monitoring mode.
                if (!IsReadyToPublish)
                {
                    m_triggered = false;
                    return false;
                }

                // check if no new data available to publish.
                if (m_triggered && !m_readyToPublish)
                {
                    RequeueLastValue();
                }

                // check for calculator.
                if (m_calculator != null)
                {
                    // First the intervals already closed are drained. Then one more result,
                    // fetched with true, is queued after the loop.
                    if (m_calculator.HasEndTimePassed(DateTime.UtcNow))
                    {
                        DataValue processedValue = m_calculator.GetProcessedValue(false);

                        while (processedValue != null)
                        {
                            AddValueToQueue(processedValue);
                            processedValue = m_calculator.GetProcessedValue(false);
                        }

                        processedValue = m_calculator.GetProcessedValue(true);
                        AddValueToQueue(processedValue);
                    }
                }

                // The next sample time is moved forward before values are taken out, so
                // IsReadyToPublish gates the next publish on it.
                IncrementSampleTime();

                if (m_queue != null)
                {
                    DataValue value = null;

                    while (m_queue.Publish(out value))
                    {
                        Publish(context, notifications, value);
                    }
                }
                else
                {
                    // With no queue, only the last value is sent. The semantics and structure
                    // changed bits are set on it once and then cleared, so they go out with one
                    // notification only.
                    if (m_semanticsChanged)
                    {
                        m_lastValue.StatusCode = m_lastValue.StatusCode.SetSemanticsChanged(true);
                        m_semanticsChanged = false;
                    }

                    if (m_structureChanged)
                    {
                        m_lastValue.StatusCode = m_lastValue.StatusCode.SetStructureChanged(true);
                        m_structureChanged = false;
                    }

                    Publish(context, notifications, m_lastValue);
                }

                // Clearing these flags together ends the cycle. Nothing is ready again until a new
                // value is queued or the item is triggered.
                m_overflow = false;
                m_readyToPublish = false;
                m_triggered = false;
                return true;
            }
        }


        /// <summary>
        /// Publishes any available notifications.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifications">A queue to place any available notifications.</param>
        /// <returns>True if no notifications are available.</returns>
        public virtual bool Publish(
            RequestContext context,
            Queue<EventFieldList> notifications)
        {
            if (context == null)                throw new ArgumentNullException("context");
            if (notifications == null)          throw new ArgumentNullException("notifications");

            lock (m_lock)
            {

                // check for an event filter
                if (m_eventFilter == null)
                {
                    return false;
                }

                // check monitoring mode.
                if (!IsReadyToPublish)
                {
                    return false;
                }

                // get list of notifications.
                IncrementSampleTime();

                if (m_events != null)
                {
                    EventFieldList overflowEvent = null;

                    // generate overflow notification.
                    if (m_overflow)
                    {
                        GenericEvent e = new GenericEvent(context.Server.FilterManager);
                        LocalizedText message = new LocalizedText("EventQueueOverflowEventState", "en-US", "Events lost due to queue overflow.");
                        e.Initialize(
                            null, 
                            ObjectTypeIds.EventQueueOverflowEventType, 
                            ObjectIds.Server,
                            "Internal",
                            EventSeverity.Low,
                            message);

                        // populate fields.
                        overflowEvent = GetEventFields(m_eventFilter, e);
                    }

                    // release the oldest event instance in favor of the Event Queue Overflow event.
                    if (overflowEvent != null && m_discardOldest)
                    {
                        notifications.Enqueue(overflowEvent);
                    }

                    // generate event notifications.
                    for (int ii = 0; ii < m_events.Count; ii++)
                    {
                        EventFieldList notification = m_events[ii];

                        // only return events if access is permitted.
                        if (notification.NodeAccessInfo == null || notification.NodeAccessInfo.HasAccess(PermissionType.ReceiveEvents, context.ScopeIds, context.SecurityMode))
                        {
                            notifications.Enqueue(notification);
                        }
                    }

                    // Every queued event is removed here, including the ones that were filtered
                    // out.
                    m_events.Clear();

                    // append the Event Queue Overflow event after the newest events.
                    if (overflowEvent != null && !m_discardOldest)
                    {
                        notifications.Enqueue(overflowEvent);
                    }
                }

                m_overflow = false;
                m_readyToPublish = false;
                m_triggered = false;
                return true;
            }
        }

        /// <summary>
        /// Called when the node manager wants to deliver a data change.
        /// </summary>
        public void OnDataChanged(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            DataValue dataValue,
            bool doNotBlockThread)            
        {
            // check  if the callback must be called.
            if (QueueValue(dataValue))
            {
                // The callback is copied to a local first, so a concurrent CreationComplete can't
                // change it between the null check and the call.
                WaitCallback callback = m_callback;
                if (callback != null)
                {
                    callback(m_callbackData);
                }
            }
        }

        /// <summary>
        /// Called when the node manager wants to deliver an event.
        /// </summary>
        public void OnEvent(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            GenericEvent e,
            bool doNotBlockThread)            
        {
            // check if the callback must be called.
            if (QueueEvent(context, e, false))
            {
                // call the semaphore if a notification has been queued for delivery.
                WaitCallback callback = m_callback;
                // The local copy keeps the null check and the call on the same delegate.
                if (callback != null)
                {
                    callback(m_callbackData);
                }
            }
        }
        #endregion

        #region Private Methods

            /// <summary>
            /// Publishes a value.
            /// </summary>
            /// <param name="context">The context.</param>
            /// <param name="notifications">The queue to place the notifications in.</param>
            /// <param name="value">The value.</param>
            /// <returns>True if no notifications were posted.</returns>
            private bool Publish(
            RequestContext context,
            Queue<MonitoredItemNotification> notifications,
            DataValue value)            
            {
                // post notification.
                MonitoredItemNotification notification = new MonitoredItemNotification();

                notification.ClientHandle = m_clientHandle;
                notification.Value = value;

                // A timestamp that wasn't requested is set to DateTime.MinValue on the published
                // value.
                if (m_timestampsToReturn != TimestampsToReturn.Server && m_timestampsToReturn != TimestampsToReturn.Both)
                {
                    notification.Value.ServerTimestamp = System.DateTime.MinValue;
                }

                if (m_timestampsToReturn != TimestampsToReturn.Source && m_timestampsToReturn != TimestampsToReturn.Both)
                {
                    notification.Value.SourceTimestamp = System.DateTime.MinValue;
                }

                notifications.Enqueue(notification);
                return false;
            }

            /// <summary>
            /// Sets the next time a sample must be acquired.
            /// </summary>
            void IncrementSampleTime()
			{
                // check if samples not being generated.
				if (m_samplingInterval == 0)
				{
                    return;
                }

                // initialize the next sample time.
                if (m_nextSamplingTime == 0)
                {
                    m_nextSamplingTime = Utils.GetTickCount();
                }

                long elapsed = Utils.GetTickCount()-m_nextSamplingTime;

				if (elapsed >= 0)
				{
                    // The division is floating point, so this adds elapsed plus one interval and
                    // the next sample time becomes the current tick count plus one interval, not
                    // the next point on the old grid. With interval 100, next 1000 and now 1250,
                    // elapsed is 250 and the next time becomes 1000 + 350 = 1350.
                    m_nextSamplingTime += (long)(((elapsed/m_samplingInterval) + 1)*m_samplingInterval);
				}
			}

            /// <summary>
			/// Publishes the raw value stored for the monitored item again (used to service publish requests).
			/// </summary>
			public void RequeueLastValue()
			{
				// Publish calls this while already holding m_lock. Monitor locks are reentrant, so
				// taking it again here does not block.
				lock (m_lock)
				{
					if (m_lastValue != null) 
					{ 
						// only queue this value again if there are no new ones waiting.
						if (m_queueSize > 1)
						{
							if (m_queue.ItemsInQueue == 0)
							{
						        m_queue.QueueValue(m_lastValue);
							}
						}
                      
						m_readyToPublish = true;
					}
				}
			}

			/// <summary>
        /// Queues the latest value.
        /// </summary>
        private bool QueueValue(
            DataValue  value
            )
        {
            lock (m_lock)
            {
                // check for null value.
                if (value == null)
                {
                    return false;
                }

                // check the monitoring mode.
                if (m_monitoringMode == NormeTra.UaBase.MonitoringMode.Disabled)
                {
                    return false;
                }

                // check read access.

                DataValue value2 = new DataValue();

                // The access check is skipped until CreationComplete has set the item handle.
                if (ItemHandle != null && ItemHandle.NodeHandle.UserAccessManager != null)
                {
                    // Without a session, the server's default request context is used for the
                    // check.
                    if (!ItemHandle.NodeHandle.UserAccessManager.HasAccess(m_session != null ? m_session.Context : m_server.DefaultRequestContext, ItemHandle.NodeHandle, UserAccessMask.Read))
                    {
                        // A denied read still queues a notification. It carries only
                        // BadUserAccessDenied, with no value or timestamps.
                        value2.StatusCode = StatusCodes.BadUserAccessDenied;
                    }
                    else
                    {
                        value2.WrappedValue   = value.WrappedValue;
                        value2.StatusCode     = value.StatusCode;
                        value2.SourceTimestamp = value.SourceTimestamp;
                        value2.SourcePicoseconds = value.SourcePicoseconds;
                        value2.ServerTimestamp = value.ServerTimestamp;
                        value2.ServerPicoseconds = value.ServerPicoseconds;
                    }
                }
                else
                {
                    value2.WrappedValue = value.WrappedValue;
                    value2.StatusCode = value.StatusCode;
                    value2.SourceTimestamp = value.SourceTimestamp;
                    value2.SourcePicoseconds = value.SourcePicoseconds;
                    value2.ServerTimestamp = value.ServerTimestamp;
                    value2.ServerPicoseconds = value.ServerPicoseconds;
                }

                value = value2;

                // check for aggregate filter - this mode requires out of order processing to ensure consistency.
                if (m_calculator != null)
                {
                    // for an out of order processing mode succeed only if value within start and end time of calculator.
                    if (!m_calculator.QueueRawValue(value))
                    {
                        // The format arguments are {1} for the time and {0} for the item id, in
                        // that order.
                        TraceBase<TraceServerInternalModuleInfo>.Error("Value received out of order: {1}, ServerHandle={0}", m_itemHandle.MonitoredItemId, value.SourceTimestamp.ToLocalTime().ToString("HH:mm:ss.fff"));
                    }

                    // process any intervals that are ready.
                    DataValue processedValue = m_calculator.GetProcessedValue(false);

                    while (processedValue != null)
                    {
                        AddValueToQueue(processedValue);
                        processedValue = m_calculator.GetProcessedValue(false);
                    }

                    // the DataChange filter is not used for Historical Data; the subscription checks the
                    // item, which is ready to publish once the calculator's interval has ended.
                    return true;
                }

                // apply filter (simply discard if it returns false).
                if (!ApplyFilter(value))
                {
                    return false;
                }

                // add value to queue and set flag indicating a value is ready to be pulled from the queue.
                return AddValueToQueue(value);
            }
        }

        /// <summary>
        /// Queues the latest event.
        /// </summary>
        public bool QueueEvent(
            RequestContext context,
            GenericEvent e,
            bool bypassFilter
            )
        {
            lock (m_lock)
            {
                // check for null value.
                if (e == null || m_eventFilter == null)
                {
                    return false;
                }

                // check the monitoring mode.
                if (m_monitoringMode == NormeTra.UaBase.MonitoringMode.Disabled)
                {
                    return false;
                }
                

                // apply filter (simply discard if it returns false).
                if (!bypassFilter)
                {
                    if (!FilterManager.Evaluate(context, m_eventFilter.WhereClause, e))
                    {
                        return false;
                    }
                }

                // check for duplicates.
                if (m_events != null && m_events.Count > 0)
                {
                    for (int ii = 0; ii < m_events.Count; ii++)
                    {
                        EventFieldList notification = m_events[ii];

                        if (notification != null)
                        {
                            // An event whose EventId is already queued is ignored.
                            if (notification.EventId == e.EventId)
                            {
                                return false;
                            }
                        }
                    }

                    // When the queue is full and discardOldest is false, the new event is dropped
                    // and overflow is marked. With queue size 1, a second event is refused.
                    if (m_events.Count >= m_queueSize && !m_discardOldest)
                    {
                        m_overflow = true;
                        return false;
                    }
                }

                // populate field list.
                EventFieldList fields = GetEventFields(m_eventFilter, e);

                // save access rights at time of report.
                fields.NodeAccessInfo = e.NodeAccessInfo;

                // add report in queue.
                if (m_events == null)
                {
                    m_events = new List<EventFieldList>();
                }

                m_events.Add(fields);

                // check for queue overflow.
                if (m_events.Count > m_queueSize)
                {
                    m_overflow = true;
                    m_events.RemoveAt(0);
                }

                // save flag to indicate events are available.
                m_readyToPublish = true;
                return true;
            }
        }

        /// <summary>
        /// Returns an EventFieldList created from a filter and an event.
        /// </summary>
        private EventFieldList GetEventFields(
            EventFilter filter,
            GenericEvent e
            )
        {
            EventFieldList fields = new EventFieldList();

            fields.ClientHandle = m_clientHandle;
            fields.EventId = e.EventId;

            // Event fields are added in the same order as the select clauses.
            foreach (SimpleAttributeOperand attribute in filter.SelectClauses)
            {
                Variant value = e.Get(attribute);

                // Localized text is translated into the session's preferred locales. Items without
                // a session return the text unchanged.
                if (m_session != null && value.TypeInfo == TypeInfo.Scalars.LocalizedText)
                {
                    LocalizedText text = value.Value as LocalizedText;

                    if (text != null)
                    {
                        text = m_server.ResourceManager.Translate(m_session.PreferredLocales, text);
                        value = new Variant(text, TypeInfo.Scalars.LocalizedText);
                    }
                }

                fields.EventFields.Add(value);
            }

            return fields;
        }

        /// <summary>
        /// Adds the latest value to the queue.
        /// </summary>
        /// <param name="value"></param>
        private bool AddValueToQueue(
            DataValue value
            )
        {
            // no need to track latest values if there is no queue.
            if (m_queueSize > 1)
            {
                m_queue.QueueValue(value);
            }

            // check if change needs to be reported.
            if (value.StatusCode.SemanticsChanged)
            {
                m_semanticsChanged = true;
            }

            if (value.StatusCode.StructureChanged)
            {
                m_structureChanged = true;
            }

            // cache last value.
            m_lastValue = value;
            m_readyToPublish = true;
            return true;
        }
            
        /// <summary>
        /// Applies the filter and returns true if the value changed.
        /// The sampling interval applied to the filter.
        /// </summary>
        protected virtual bool ApplyFilter(DataValue value)
        {
            if (value == null) throw new ArgumentNullException("value");

            return ValueChanged(value, m_lastValue, m_dataChangeFilter, (m_range != null)?(m_range.High-m_range.Low):0);
        }

        /// <summary>
        /// Determines whether enough has changed to be notifiy the client.
        /// </summary>
        public static bool ValueChanged(
            DataValue value, 
            DataValue lastValue, 
            DataChangeFilter filter, 
            double range
            )
        {
            if (value == null) throw new ArgumentNullException("value");

            double deadband = 0;
            DeadbandType deadbandType = DeadbandType.None;
            // With no filter, the default is the StatusValue trigger with no deadband.
            DataChangeTrigger trigger  = DataChangeTrigger.StatusValue;

            // get the deadband properties from the filter.
            if (filter != null)
            {
                trigger = filter.Trigger; 
                deadbandType = (DeadbandType)((int)filter.DeadbandType);
                deadband = filter.DeadbandValue;
            }

            // always report a change in the status code.
			uint lastCode = 0;

			if (lastValue != null)
			{
                lastCode = value.StatusCode.Code;
            }

			uint code = 0;

			if (lastValue != null)
			{
				code = lastValue.StatusCode.Code;
			}

			// A status code difference is reported before any trigger or deadband check, even when
			// the trigger is Status only.
			if (lastCode != code)
            {
                return true;
            }

            // check for nulls.
            if (value == null || lastValue == null)
            {
                // value can't be null here because of the check at the top, so a missing last
                // value always counts as a change. The first value is therefore always reported.
                return (lastValue != null) || (value != null);
            }

            // all done if requested to report value changes and the source timestamp has changed (source changes).
            if (trigger == DataChangeTrigger.StatusValueTimestamp && deadbandType == DeadbandType.None)
            {
                if (lastValue.SourceTimestamp != value.SourceTimestamp)
                {
                    return true;
                }
            }

            // all done if filter only cares about the status.
            if (trigger == DataChangeTrigger.Status)
            {
                return false;
            }

            // check for another change.
            if (!Equals(lastValue.Value, value.Value, deadbandType, deadband, range))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if two values are equal (handles null and special types).
        /// </summary>
        protected static bool Equals(
            object value1, 
            object value2, 
            DeadbandType deadbandType, 
            double deadband, 
            double range)
        {
            // check references.
            if (Object.ReferenceEquals(value1, value2))
            {
                return true;
            }

            // check for nulls.
            if (value1 == null || value2 == null)
            {
                return value1 == value2;
            }

            // check for incompatible types.
            if (value1.GetType().FullName != value2.GetType().FullName)
            {
                return false;
            }

            // check for extension object.
            ExtensionObject extension1 = value1 as ExtensionObject;
            ExtensionObject extension2 = value2 as ExtensionObject;

            if (extension1 != null && extension2 != null)
            {
                if (extension1.Encoding != extension2.Encoding)
                {
                    return false;
                }

                if (extension1.TypeId != extension2.TypeId)
                {
                    return false;
                }

                // Encodeable bodies are compared with IsEqual, and any other encoding is compared
                // with TypeUtils.IsEqual.
                if (extension1.Encoding == ExtensionObjectEncoding.EncodeableObject)
                {
                    IEncodeable encodeable1 = extension1.Body as IEncodeable;
                    IEncodeable encodeable2 = extension2.Body as IEncodeable;

                    if (Object.ReferenceEquals(encodeable1, encodeable2))
                    {
                        return true;
                    }

                    return encodeable1.IsEqual(encodeable2);
                }

                return TypeUtils.IsEqual(extension1.Body, extension2.Body);
            }

            // check for equality.
            if (value1.Equals(value2))
            {
                return true;
            }

            // check for arrays.
            System.Array array1 = value1 as System.Array;
            System.Array array2 = value2 as System.Array;

            if (array1 == null || array2 == null)
            {
                if (deadbandType == DeadbandType.None)
                {
                    return false;
                }

                // Scalars that are not equal count as equal only when a deadband is set and the
                // difference stays inside it.
                return !ExceedsDeadband(value1, value2, deadbandType, deadband, range);
            }

            if (array1.Length != array2.Length)
            {
                return false;
            }

            // Elements of Variant arrays are unwrapped before comparing, so the deadband applies
            // to the values they hold. Each element is checked against the deadband on its own.
            bool convertToVariant = array1.GetType().GetElementType() == typeof(Variant);

            for (int ii = 0; ii < array1.Length; ii++)
            {
                Object element1 = array1.GetValue(ii);
                Object element2 = array2.GetValue(ii);

                if (convertToVariant)
                {
                    element1 = ((Variant)element1).Value;
                    element2 = ((Variant)element2).Value;
                }

                if (!Equals(element1, element2, deadbandType, deadband, range))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines if two values exceed a deadband.
        /// </summary>
        protected static bool ExceedsDeadband(
            object value1, 
            object value2, 
            DeadbandType deadbandType, 
            double deadband, 
            double range)
        {
            // use simple comparison for doubles.
            if (value1 is Double)
            {
                // This path assumes value2 is also a double. Equals only reaches here after the
                // full type names have matched.
                return ExceedsDeadband((double)value1, (double)value2, deadbandType, deadband, range);
            }

            try
            {
                // convert to decimal to perform exact arithmetic.
                decimal number1 = Convert.ToDecimal(value1, CultureInfo.InvariantCulture);
                decimal number2 = Convert.ToDecimal(value2, CultureInfo.InvariantCulture);

                // calculate the deadband range.
                decimal absoluteDeadband = 1.0M;

                // calculate the absolute deadband.
                if (deadbandType == DeadbandType.Percent)
                {
                    // For a percent deadband the absolute band is range / 100. With a 0..200 range
                    // and a deadband of 5, the band is 2, so a change of 10 or less is not
                    // reported. For an absolute deadband the band stays 1, so the deadband value
                    // is compared with the raw difference.
                    absoluteDeadband = (decimal)range / 100;
                }

                // test deadband.
                if (absoluteDeadband > 0.0M)
                {
                    decimal delta = System.Math.Abs(number1 - number2);

                    if (delta/absoluteDeadband <= (decimal)deadband)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                /* conversion failed. */
            }

            return true;
        }

        /// <summary>
        /// Returns true if the value exceeds the deadband.
        /// </summary>
        private static bool ExceedsDeadband(
            double value1, 
            double value2, 
            DeadbandType deadbandType, 
            double deadband, 
            double range)
        {
            // calculate the absolute deadband.
            double absoluteDeadband = 1;

            if (deadbandType == DeadbandType.Percent)
            {
                absoluteDeadband = range / 100;
            }

            // test deadband.
            if (absoluteDeadband > 0)
            {
                // With range 0 the percent band is 0, this test is skipped, and the method returns
                // true.
                if (System.Math.Abs(value1-value2) / absoluteDeadband <= deadband)
                {
                    return false;
                }
            }

            return true;
        }

		/// <summary>
		/// Sets the result after a create has completed.
		/// </summary>
		public MonitoredItemCreateResult CreationComplete(
			MonitoredItemHandle           itemHandle,
			WaitCallback                  callback,
			object                        callbackData,
            DataMonitoringResult          result)
		{			
			// check for error.
			MonitoredItemCreateResult createResult = new MonitoredItemCreateResult();

			// A bad result returns only its status and leaves the item unchanged, without a handle
			// or callback.
			if (result.StatusCode.IsBad())
			{
				createResult.StatusCode = result.StatusCode;
				return createResult;
			}

			lock (m_lock)
			{
				// save item handle.
				m_itemHandle = itemHandle;

				// initialize sampling interval.
				SetSamplingInterval(result.RevisedSamplingInterval);

                // create the queue for data change notifications.
                InitializeQueue();

				// apply the filter to the item.
                if (result.SdkMustApplyFilter)
                {
                    createResult = SetFilter(result.Filter, result.FilterData);
                }
                else
                {
                    m_dataChangeFilter = null;
                    m_aggregateFilter = null;
                    createResult = new MonitoredItemCreateResult();
                }

				// update result.
				createResult.MonitoredItemId = itemHandle.MonitoredItemId;
				createResult.RevisedSamplingInterval = m_samplingInterval;
				createResult.RevisedQueueSize = m_queueSize;

				// keep the aggregate filter result computed by SetFilter.
				if (m_calculator == null)
				{
					createResult.FilterResult = new ExtensionObject(result.FilterResult);
				}

				// save the thread local storage.
				m_callback = callback;
				m_callbackData = callbackData;
			}

			// call the semaphore if a notification has been queued for delivery.
			if (m_readyToPublish)
			{
				m_callback(m_callbackData);
			}

			return createResult;
		}

		/// <summary>
		/// Sets the result after a create has completed.
		/// </summary>
		public MonitoredItemCreateResult CreationComplete(
			MonitoredItemHandle       itemHandle,
			WaitCallback              callback,
			object                    callbackData,
			EventMonitoringResult     result)
		{			
			// check for error.
			MonitoredItemCreateResult createResult = new MonitoredItemCreateResult();

            // A bad result returns only its status and leaves the item unchanged, without a handle
            // or callback.
            if (result.StatusCode.IsBad())
			{
				createResult.StatusCode = result.StatusCode;
				return createResult;
			}

			lock (m_lock)
			{
				// save item handle.
				m_itemHandle = itemHandle;

				// apply the filter to the item.
                m_eventFilter = result.Filter;

                // initialize event filter.
                if (!result.SdkMustApplyFilter)
                {
                    m_eventFilter = new EventFilter();
                    m_eventFilter.SelectClauses = result.Filter.SelectClauses;
                }
                
                // initialize sampling interval.
                SetSamplingInterval(result.RevisedSamplingInterval);

                // create the queue for data change notifications.
                InitializeQueue();

				// update result.
                createResult = new MonitoredItemCreateResult();
				createResult.MonitoredItemId = itemHandle.MonitoredItemId;
				createResult.RevisedSamplingInterval = m_samplingInterval;
				createResult.RevisedQueueSize = m_queueSize;
				createResult.FilterResult = new ExtensionObject(result.FilterResult);

				// save the thread local storage.
				m_callback = callback;
				m_callbackData = callbackData;
			}

			// call the semaphore if a notification has been queued for delivery.
			if (m_readyToPublish)
			{
				m_callback(m_callbackData);
			}

			return createResult;
		}

		/// <summary>
		/// Called when the node manager notifies that a monitored item modification is complete.
		/// </summary>
		public MonitoredItemModifyResult ModificationComplete(
			TimestampsToReturn      timestampsToReturn,
            DataMonitoringResult    result
		)
		{
			MonitoredItemModifyResult modifyResult = new MonitoredItemModifyResult();

			// check for error.
            if (result.StatusCode.IsBad())
			{
				modifyResult.StatusCode = result.StatusCode;
				return modifyResult;
			}

			lock (m_lock)
			{
				// save timestamps to return.
				m_timestampsToReturn = timestampsToReturn;

				// update client handle.
				m_clientHandle = result.ClientHandle;

				// check for queue resize.
				if (m_queueSize != result.RevisedQueueSize || m_discardOldest != result.DiscardOldest)
				{
					m_queueSize      = result.RevisedQueueSize;
					m_discardOldest  = result.DiscardOldest;
				}

                // initialize sampling interval.
                SetSamplingInterval(result.RevisedSamplingInterval);
                
                // update the queue size.
                InitializeQueue();

				// apply the filter to the item.
                if (result.SdkMustApplyFilter)
                {
                    MonitoredItemCreateResult createResult = SetFilter(result.Filter, result.FilterData);
                    modifyResult.StatusCode = createResult.StatusCode;
                    modifyResult.FilterResult = createResult.FilterResult;
                }
                else
                {
                    m_dataChangeFilter = null;
                    m_aggregateFilter = null;
                    m_calculator = null;
                    modifyResult = new MonitoredItemModifyResult();
                }

				// update result.
				modifyResult.RevisedSamplingInterval = m_samplingInterval;
				modifyResult.RevisedQueueSize = m_queueSize;

				// keep the aggregate filter result computed by SetFilter.
				if (m_calculator == null)
				{
					modifyResult.FilterResult = new ExtensionObject(result.FilterResult);
				}
			}

			return modifyResult;
		}

		/// <summary>
		/// Called when the node manager notifies that a monitored item modification is complete.
		/// </summary>
		public MonitoredItemModifyResult ModificationComplete(EventMonitoringResult result)
		{
			MonitoredItemModifyResult modifyResult = new MonitoredItemModifyResult();

			// check for error.
            if (result.StatusCode.IsBad())
			{
				modifyResult.StatusCode = result.StatusCode;
				return modifyResult;
			}

			lock (m_lock)
			{
				// update client handle.
				m_clientHandle = result.ClientHandle;
                m_eventFilter = result.Filter;

                // initialize event filter.
                if (!result.SdkMustApplyFilter)
                {
                    m_eventFilter = new EventFilter();
                    m_eventFilter.SelectClauses = result.Filter.SelectClauses;
                }

                // check for queue resize.
				if (m_queueSize != result.RevisedQueueSize || m_discardOldest != result.DiscardOldest)
				{
					m_queueSize      = result.RevisedQueueSize;
					m_discardOldest  = result.DiscardOldest;
				}

                // Changing an event item drops all pending events before the queue is set up
                // again.
                m_events = new List<EventFieldList>();

                // initialize sampling interval.
                SetSamplingInterval(result.RevisedSamplingInterval);

                // create the queue for data change notifications.
                InitializeQueue();

				// update result.
				modifyResult.RevisedSamplingInterval = m_samplingInterval;
				modifyResult.RevisedQueueSize = m_queueSize;
				modifyResult.FilterResult = new ExtensionObject(result.FilterResult);
			}

			return modifyResult;
		}

        private MonitoredItemCreateResult SetFilter(MonitoringFilter filter, Object filterData)
        {
            m_calculator = null;
            m_dataChangeFilter = filter as DataChangeFilter;

            if (m_dataChangeFilter != null)
            {
                // save the deadband range object.
                if (m_dataChangeFilter.DeadbandType == (uint)DeadbandType.Percent)
                {
                    // A percent deadband needs the Range from filterData, and ApplyFilter uses
                    // High - Low as its range. Without it the filter is rejected with
                    // BadDeadbandFilterInvalid.
                    m_range = filterData as Range;

                    if (m_range == null)
                    {
                        MonitoredItemCreateResult result = new MonitoredItemCreateResult();

                        result.StatusCode = StatusCodes.BadDeadbandFilterInvalid;
                        return result;
                    }
                }

                return new MonitoredItemCreateResult();
            }


			m_aggregateFilter = filter as AggregateFilter;

            if (m_aggregateFilter != null)
            {
                bool? percentDataBad = filterData as bool?;

				// Anything in filterData other than a bool leaves percentDataBad at true.
				if (percentDataBad == null)
				{
					percentDataBad = true;
				}

                // check processing interval
                if (m_aggregateFilter.ProcessingInterval < m_samplingInterval)
                {
                    m_aggregateFilter.ProcessingInterval = m_samplingInterval;
                }

                // move start by whole intervals until an interval contains current time.
                if (m_aggregateFilter.ProcessingInterval > 0)
                {
                    DateTime now = System.DateTime.UtcNow;
                    double intervalTicks = m_aggregateFilter.ProcessingInterval * TimeSpan.TicksPerMillisecond;
                    double steps = System.Math.Floor((now - m_aggregateFilter.StartTime).Ticks / intervalTicks);
                    m_aggregateFilter.StartTime = m_aggregateFilter.StartTime.AddTicks((long)(steps * intervalTicks));
                }

                // create a new calculator.
                if (!m_server.AggregateManager.IsSupported(m_aggregateFilter.AggregateType))
                {
                    return new MonitoredItemCreateResult()
                    {
                        StatusCode = StatusCodes.BadAggregateNotSupported
                    };
                }

                // The end time is DateTime.MaxValue, so the calculator keeps making intervals for
                // as long as the item exists.
                m_calculator = m_server.AggregateManager.CreateCalculator(
                    m_aggregateFilter.AggregateType,
                    m_aggregateFilter.StartTime,
                    DateTime.MaxValue,
                    m_aggregateFilter.ProcessingInterval,
                    percentDataBad.Value,
                    m_aggregateFilter.AggregateConfiguration);

                if (m_calculator == null)
                {
                    return new MonitoredItemCreateResult()
                    {
                        StatusCode = StatusCodes.BadAggregateNotSupported
                    };
                }

                AggregateFilterResult result = new AggregateFilterResult();
                
                result.RevisedProcessingInterval = m_aggregateFilter.ProcessingInterval;
                result.RevisedStartTime = m_aggregateFilter.StartTime;
                result.RevisedAggregateConfiguration = m_aggregateFilter.AggregateConfiguration;

                return new MonitoredItemCreateResult() 
                    {
                        FilterResult = new ExtensionObject(result)
                    }; 

            }

            // A filter that is neither a data change filter nor an aggregate filter is rejected. A
            // null filter gives a result with no filter set.
            if (filter != null)
            {
                return new MonitoredItemCreateResult()
                {
                    StatusCode = StatusCodes.BadMonitoredItemFilterUnsupported
                };
            }

            return new MonitoredItemCreateResult();
        }

		/// <summary>
		/// Updates the sampling interval and the next sample time.
		/// </summary>
		private void SetSamplingInterval(double samplingInterval)
		{
			lock (m_lock)
			{
                // ignore the default sampling interval.
				if (samplingInterval == -1)
				{
					return;
				}

				// check for a contracting interval.
                long elapsed = (long) m_samplingInterval;

                // The old interval is taken back off the pending sample time before the new
                // interval is added below. With next 10000, old 500 and new 1000, this gives 9500
                // and then 10500.
                if (elapsed < m_nextSamplingTime)
				{
                    m_nextSamplingTime -= elapsed;
				}

				// update sampling interval.
				m_samplingInterval = samplingInterval;

				// initialize the next sample time.
                if (m_nextSamplingTime == 0)
				{
					m_nextSamplingTime = Utils.GetTickCount();
					return;
				}

                elapsed = (long)m_samplingInterval;

				// handle expansion of the interval.
				if (m_samplingInterval > 0)
				{
                    m_nextSamplingTime += elapsed;
				}

                // immediate expiration.
                else
                {
                    // A zero interval sets the next sample time to 0, which IsReadyToPublish never
                    // gates on because it only checks the time when the interval is above 0.
                    m_nextSamplingTime = 0;
                }
			}
		}

		/// <summary>
		/// Initializes the queue used to store data changes.
		/// </summary>
		protected void InitializeQueue()
		{
			// check monitoring mode.
			if (m_monitoringMode == MonitoringMode.Disabled)
			{
				m_queue = null;
				m_events = null;
				return;
			}

			// handle single threaded data change queue.
			if (m_queueSize <= 1)
			{
				m_queue = null;
				m_events = null;
				return;
			}
 
			// handle queued data change queue.
			if (m_eventFilter == null)
			{
                bool newQueue = false;

                if (m_queue == null)
                {
                    m_queue = new MonitoredItemQueue();
                    newQueue = true;
                }

                // A newly made queue is seeded with the last value if that value is still waiting
                // to be published, so it isn't lost when the queue replaces single-value mode.
                m_queue.SetQueueSize(m_queueSize, m_discardOldest, (newQueue && IsReadyToPublish)?m_lastValue:null);
                m_queue.SetSamplingInterval(m_samplingInterval);
                return;
            }

			// handle queued events.
			if (m_events == null)
			{
				m_events = new List<EventFieldList>();
			}

            // remove extra elements from the event queue.
            if (m_events.Count > m_queueSize)
            {
                int maxElements = (int)m_queueSize;
                    
                // When shrinking, discardOldest keeps the newest events. Otherwise the oldest are
                // kept. With 5 events and size 3, the first 2 or the last 2 are removed.
                if (m_discardOldest)
                {
                    m_events.RemoveRange(0, m_events.Count - maxElements);
                    return;
                }

                m_events.RemoveRange(maxElements, m_events.Count - maxElements);
            }
        }
		#endregion

		#region Private Fields
        private ServerManager             m_server;
        private Session                   m_session;
		/// <summary>
		/// This lock guards every queue, flag and filter field below. The callbacks are invoked
		/// outside it.
		/// </summary>
		private object                    m_lock = new object();
		private WaitCallback              m_callback;
		private object                    m_callbackData;
		private MonitoredItemHandle       m_itemHandle;
		private MonitoringMode            m_monitoringMode;
		private TimestampsToReturn        m_timestampsToReturn;
		private uint                      m_clientHandle;
		/// <summary>
		/// A queue size of 1 or less means there is no queue object. In that case only m_lastValue
		/// is kept and published.
		/// </summary>
		private uint                      m_queueSize;
		private bool                      m_discardOldest;
		private bool                      m_triggered;
		private bool                      m_overflow;
        private bool                      m_semanticsChanged;
        private bool                      m_structureChanged;
        private bool                      m_deleted;
        private DataChangeFilter          m_dataChangeFilter;
		private Range                     m_range;
		private double                    m_samplingInterval;
		private MonitoredItemQueue        m_queue;
		/// <summary>
		/// A tick count in Utils.GetTickCount units. The value 0 means not yet started.
		/// </summary>
		private long                      m_nextSamplingTime;
		private bool                      m_readyToPublish;
		private DataValue                 m_lastValue;
        private AggregateFilter           m_aggregateFilter;  
        private IAggregateCalculator      m_calculator;
		private EventFilter               m_eventFilter;
		private List<EventFieldList>      m_events;
        private List<MonitoredItem>       m_triggeredItems;
		#endregion
	}
}
