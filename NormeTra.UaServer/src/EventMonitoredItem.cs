using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A monitored item for an event.
    /// </summary>
    public class EventMonitoredItem
    {
        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="callback">The callback.</param>
        public EventMonitoredItem(
            MonitoredItemHandle itemHandle,
            MonitoringMode monitoringMode,
            MonitoringParameters parameters,
            EventNotificationEventHandler callback)
        {
            ItemHandle = itemHandle;

            Callback = callback;

            MonitoringMode = monitoringMode;
            Parameters = parameters;
        }

        /// <summary>
        /// The handle for the monitored item.
        /// </summary>
        public MonitoredItemHandle ItemHandle { get; private set; }

        /// <summary>
        /// The callback to invoke when a monitored event occurs.
        /// </summary>
        public EventNotificationEventHandler Callback { get; set; }

        /// <summary>
        /// The monitoring mode.
        /// </summary>
        public MonitoringMode MonitoringMode { get; set; }

        /// <summary>
        /// The monitoring parameters.
        /// </summary>
        public MonitoringParameters Parameters { get; set; }
    }
}
