namespace NormeTra.UaServer
{
    using UaBase;

    #region DataMonitoringResult Class

    /// <summary>
    /// Contains the results of a item create/modify operation.
    /// </summary>
    public class DataMonitoringResult
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the client handle.
        /// </summary>
        public uint ClientHandle { get; set; }

        /// <summary>
        /// Gets or sets the size of the queue that was actually allocated.
        /// </summary>
        public uint RevisedQueueSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [discard oldest].
        /// </summary>
        public bool DiscardOldest { get; set; }

        /// <summary>
        /// Gets or sets the actual sampling interval.
        /// </summary>
        public double RevisedSamplingInterval { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether whether the SDK needs to apply the filters (instead of the node manager).
        /// </summary>
        public bool SdkMustApplyFilter { get; set; }

        /// <summary>
        /// Gets or sets the node manager specific filter.
        /// </summary>
        public MonitoringFilter Filter { get; set; }

        /// <summary>
        /// Gets or sets the node manager specific data for a filter.
        /// </summary>
        public object FilterData { get; set; }

        /// <summary>
        /// Gets the filter result.
        /// </summary>
        /// <value>
        /// The filter result.
        /// </value>
        public MonitoringFilterResult FilterResult { get; set; }
        #endregion
    }
    #endregion
}
