#region Using Directives

using System;
using System.Linq;

using NormeTra.UaBase;
using NormeTra.UaServer;
using NormeTra.UaSchema;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Class managing session limits configuration
    /// </summary>
    public class SessionLimits
    {
        #region Public Methods

        /// <summary>
        /// Creates an instance of a <see cref="SessionLimits"/>.
        /// </summary>
        /// <param name="application">Server application to read session limits configuration from.</param>
        public SessionLimits(ApplicationInstance application)
        {
            // Every limit is resolved once, here, from the SessionSettings extension. A configured
            // value of 0 always means "not set", never "no limit". Values below a floor are
            // raised, and each change from a non-zero configured value is logged.
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            SessionSettings serverCapabilities = application.GetConfigurationExtension<SessionSettings>(true);

            // A missing extension is treated as an empty settings object. Every field then reads
            // as 0 and takes the default.
            if (serverCapabilities == null)
            {
                // Create default settings set by the SDK.
                serverCapabilities = new SessionSettings();
            }

            // 0 selects the 60000ms default. The default equals the floor below, so the default
            // path never logs.
            MaxRequestAge = (serverCapabilities.MaxRequestAge != 0) ? serverCapabilities.MaxRequestAge : 60000U;

            if (MaxRequestAge < 60000U)
            {
                MaxRequestAge = 60000U;
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxRequestAge Setting with the minimum of {0}ms", 60000U);
            }

            // 0 selects the default of 100 sessions.
            MaxSessionCount = (serverCapabilities.MaxSessionCount != 0) ? serverCapabilities.MaxSessionCount : 100U;

            if (MaxSessionCount < 1U)
            {
                MaxSessionCount = 1U;
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxSessionCount Setting with minimum of {0}.", 1U);
            }

            // 0 selects 20000ms. Any configured value from 1 to 999 is raised to the 1000ms floor.
            MinSessionTimeout = (serverCapabilities.MinSessionTimeout != 0) ? serverCapabilities.MinSessionTimeout : 20000U;

            if (MinSessionTimeout < 1000U)
            {
                MinSessionTimeout = 1000U;
                TraceBase<TraceServerModuleInfo>.Info("Overridding MinSessionTimeout Setting with minimum of {0}ms.", 1000U);
            }

            // 0 selects the 600000ms default, which is above the 60000ms floor.
            MaxSessionTimeout = (serverCapabilities.MaxSessionTimeout != 0) ? serverCapabilities.MaxSessionTimeout : 600000U;

            // The floor here is 60000ms, above the 1000ms floor for MinSessionTimeout. So a small
            // MinSessionTimeout never pulls the maximum below one minute.
            if (MaxSessionTimeout < 60000U)
            {
                MaxSessionTimeout = 60000U;
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxSessionTimeout Setting with the global minimum of {0}ms.", 60000U);
            }

            // This runs after both timeouts have their floors, so the pair always ends with Max >=
            // Min. For example, MinSessionTimeout 120000 with MaxSessionTimeout 600000 keeps both.
            // MinSessionTimeout 120000 with MaxSessionTimeout 90000 raises the maximum to 120000.
            if (MaxSessionTimeout < MinSessionTimeout)
            {
                MaxSessionTimeout = MinSessionTimeout;
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxSessionTimeout Setting with minimum of {0}ms.", MinSessionTimeout);
            }
            
            // The default equals the floor, so any configured value below 1000 is raised and
            // logged. The result is used as the floor for MaxBrowseContinuationPoints further
            // down.
            MaxNodesPerBrowse = (serverCapabilities.MaxNodesPerBrowse != 0) ? serverCapabilities.MaxNodesPerBrowse : 1000U;

            if (MaxNodesPerBrowse < 1000U)
            {
                MaxNodesPerBrowse = 1000U;
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerBrowse Setting with minimum of {0}.", 1000U);
            }

            // Math.Max applies the floor and the default in one step, because 0 is below every
            // floor. An unset 0 becomes 1000 silently. A configured 500 becomes 1000 and is
            // logged. A configured 5000 is kept as is. Because Max only raises, a non-zero value
            // that differs from the result was always raised. The blocks below follow the same
            // pattern with their own floors.
            MaxNodesPerTranslateBrowsePathsToNodeIds = Math.Max(serverCapabilities.MaxNodesPerTranslateBrowsePathsToNodeIds, 1000U);

            if (serverCapabilities.MaxNodesPerTranslateBrowsePathsToNodeIds != 0 &&
                serverCapabilities.MaxNodesPerTranslateBrowsePathsToNodeIds != MaxNodesPerTranslateBrowsePathsToNodeIds)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerTranslateBrowsePathsToNodeIds Setting with minimum of {0}.", MaxNodesPerTranslateBrowsePathsToNodeIds);
            }

            MaxNodesPerRead = Math.Max(serverCapabilities.MaxNodesPerRead, 10000U);

            if (serverCapabilities.MaxNodesPerRead != 0 &&
                serverCapabilities.MaxNodesPerRead != MaxNodesPerRead)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerRead Setting with minimum of {0}.", MaxNodesPerRead);
            }

            MaxNodesPerWrite = Math.Max(serverCapabilities.MaxNodesPerWrite, 10000U);

            if (serverCapabilities.MaxNodesPerWrite != 0 &&
                serverCapabilities.MaxNodesPerWrite != MaxNodesPerWrite)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerWrite Setting with minimum of {0}.", MaxNodesPerWrite);
            }

            MaxNodesPerMethodCall = Math.Max(serverCapabilities.MaxNodesPerMethodCall, 10000U);

            if (serverCapabilities.MaxNodesPerMethodCall != 0 &&
                serverCapabilities.MaxNodesPerMethodCall != MaxNodesPerMethodCall)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerMethodCall Setting with minimum of {0}.", MaxNodesPerMethodCall);
            }
            
            // The result is also the floor for MaxHistoryContinuationPoints, so it must be
            // resolved before that.
            MaxNodesPerHistoryDataRead = Math.Max(serverCapabilities.MaxNodesPerHistoryDataRead, 1000U);

            if (serverCapabilities.MaxNodesPerHistoryDataRead != 0 &&
                serverCapabilities.MaxNodesPerHistoryDataRead != MaxNodesPerHistoryDataRead)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerHistoryDataRead Setting with minimum of {0}.", MaxNodesPerHistoryDataRead);
            }

            MaxNodesPerHistoryDataUpdate = Math.Max(serverCapabilities.MaxNodesPerHistoryDataUpdate, 1000U);

            if (serverCapabilities.MaxNodesPerHistoryDataUpdate != 0 &&
                serverCapabilities.MaxNodesPerHistoryDataUpdate != MaxNodesPerHistoryDataUpdate)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerHistoryDataUpdate Setting with minimum of {0}.", MaxNodesPerHistoryDataUpdate);
            }

            MaxNodesPerHistoryEventRead = Math.Max(serverCapabilities.MaxNodesPerHistoryEventRead, 1000U);

            if (serverCapabilities.MaxNodesPerHistoryEventRead != 0 &&
                serverCapabilities.MaxNodesPerHistoryEventRead != MaxNodesPerHistoryEventRead)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerHistoryEventRead Setting with minimum of {0}.", MaxNodesPerHistoryEventRead);
            }

            MaxNodesPerHistoryEventUpdate = Math.Max(serverCapabilities.MaxNodesPerHistoryEventUpdate, 1000U);

            if (serverCapabilities.MaxNodesPerHistoryEventUpdate != 0 && 
                serverCapabilities.MaxNodesPerHistoryEventUpdate != MaxNodesPerHistoryEventUpdate)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerHistoryEventUpdate Setting with minimum of {0}.", MaxNodesPerHistoryEventUpdate);
            }

            MaxMonitoredItemsPerCall = Math.Max(serverCapabilities.MaxMonitoredItemsPerCall, 10000U);

            if (serverCapabilities.MaxMonitoredItemsPerCall != 0 &&
                serverCapabilities.MaxMonitoredItemsPerCall != MaxMonitoredItemsPerCall)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxMonitoredItemsPerCall Setting with minimum of {0}.", MaxMonitoredItemsPerCall);
            }

            // The floor here is 100, lower than for the other per-call node limits.
            MaxNodesPerNodeManagement = Math.Max(serverCapabilities.MaxNodesPerNodeManagement, 100U);
            if (serverCapabilities.MaxNodesPerNodeManagement != 0 &&
                serverCapabilities.MaxNodesPerNodeManagement != MaxNodesPerNodeManagement)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerNodeManagement Setting with minimum of {0}.", MaxNodesPerNodeManagement);
            }

            MaxNodesPerRegisterNodes = Math.Max(serverCapabilities.MaxNodesPerRegisterNodes, 1000U);
            if (serverCapabilities.MaxNodesPerRegisterNodes != 0 &&
                serverCapabilities.MaxNodesPerRegisterNodes != MaxNodesPerRegisterNodes)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxNodesPerRegisterNodes Setting with minimum of {0}.", MaxNodesPerRegisterNodes);
            }

            // This must stay after MaxNodesPerBrowse is resolved. Browse continuation points are
            // never fewer than the nodes one Browse may name, so every node in a full request can
            // get one. For example, a configured 500 with MaxNodesPerBrowse 2000 gives 2000 and is
            // logged. A configured 0 gives 2000 with no log.
            MaxBrowseContinuationPoints = Math.Max(serverCapabilities.MaxBrowseContinuationPoints, MaxNodesPerBrowse);
            if (serverCapabilities.MaxBrowseContinuationPoints != 0 &&
                serverCapabilities.MaxBrowseContinuationPoints != MaxBrowseContinuationPoints)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxBrowseContinuationPoints Setting with minimum of {0}.", MaxBrowseContinuationPoints);
            }

            // This must stay after MaxNodesPerHistoryDataRead is resolved. History continuation
            // points are never fewer than the nodes one history data read may name. For example, a
            // configured 0 with that limit at 1000 gives 1000.
            MaxHistoryContinuationPoints = Math.Max(serverCapabilities.MaxHistoryContinuationPoints, MaxNodesPerHistoryDataRead);
            if (serverCapabilities.MaxHistoryContinuationPoints != 0 &&
                serverCapabilities.MaxHistoryContinuationPoints != MaxHistoryContinuationPoints)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxHistoryContinuationPoints Setting with minimum of {0}.", MaxHistoryContinuationPoints);
            }

            // A floor of 1 means an unset 0 becomes 1 and any configured value is kept.
            MaxQueryContinuationPoints = Math.Max(serverCapabilities.MaxQueryContinuationPoints, 1U);
            if (serverCapabilities.MaxQueryContinuationPoints != 0 &&
                serverCapabilities.MaxQueryContinuationPoints != MaxQueryContinuationPoints)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxHistoryContinuationPoints Setting with minimum of {0}.", MaxQueryContinuationPoints);
            }

            // Nonces shorter than 32 are never accepted as the configured minimum. A configured 16
            // becomes 32 and is logged.
            MinNonceLength = Math.Max(serverCapabilities.MinNonceLength, 32U);
            if (serverCapabilities.MinNonceLength != 0 &&
                serverCapabilities.MinNonceLength != MinNonceLength)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MinNonceLength Setting with minimum of {0}.", MinNonceLength);
            }

            // This is copied as is, with no default or adjustment. It is kept separate from
            // MinNonceLength, which is still resolved either way.
            DisableNonceLengthCheck = serverCapabilities.DisableNonceLengthCheck;

            MaxHistoryDataValuesPerRead = (serverCapabilities.MaxHistoryDataValuesPerRead != 0) ? serverCapabilities.MaxHistoryDataValuesPerRead : 10000U;
            // 10000 by SDK Default, can be overridden by value in SessionSettings, but with 50000 being a hard limit.
            MaxHistoryDataValuesPerRead = Math.Min(MaxHistoryDataValuesPerRead, 50000U);
            // The log fires only when a non-zero configured value was clipped. An unset 0 takes
            // the default silently.
            if (serverCapabilities.MaxHistoryDataValuesPerRead != 0 &&
                serverCapabilities.MaxHistoryDataValuesPerRead != MaxHistoryDataValuesPerRead)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxHistoryDataValuesPerRead Setting with {0}.", MaxHistoryDataValuesPerRead);
            }

            MaxHistoryEventsPerRead = (serverCapabilities.MaxHistoryEventsPerRead != 0) ? serverCapabilities.MaxHistoryEventsPerRead : 10000U;
            // 10000 by SDK Default, can be overridden by value in SessionSettings, but with 50000 being a hard limit.
            MaxHistoryEventsPerRead = Math.Min(MaxHistoryEventsPerRead, 50000U);
            if (serverCapabilities.MaxHistoryEventsPerRead != 0 &&
                serverCapabilities.MaxHistoryEventsPerRead != MaxHistoryEventsPerRead)
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding MaxHistoryEventsPerRead Setting with {0}.", MaxHistoryEventsPerRead);
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Maximum age of a request received from the client in milliseconds.
        /// </summary>
        public uint MaxRequestAge { get; set; }

        /// <summary>
        /// Maximum sessions count.
        /// </summary>
        public uint MaxSessionCount { get; set; }

        /// <summary>
        /// Server's maximum session timeout in milliseconds. See
        /// OPC UA Part 4 - Service v1.02, Section 5.6.2 CreateSessionResponse
        /// for further details.
        /// </summary>
        public uint MaxSessionTimeout { get; set; }

        /// <summary>
        /// Server's minimum session timeout in milliseconds. See
        /// OPC UA Part 4 - Service v1.02, Section 5.6.2 CreateSessionResponse
        /// for further details.
        /// </summary>
        public uint MinSessionTimeout { get; set; }

        /// <summary>
        /// Minimum nonce length in the CreateSession request.
        /// </summary>
        public uint MinNonceLength { get; set; }

        /// <summary>
        /// Disable CreateSession request nonce length check.
        /// </summary>
        public bool DisableNonceLengthCheck { get; set; }

        /// <summary>
        /// Maximum number of nodes that can be browsed in a Browse request.
        /// </summary>
        public uint MaxNodesPerBrowse { get; set; }

        /// <summary>
        /// Maximum number of nodes per Service TranslateBrowsePathsToNodeIds data request.
        /// The default value is 1000.
        /// </summary>
        public uint MaxNodesPerTranslateBrowsePathsToNodeIds { get; set; }

        /// <summary>
        /// Maximum number of nodes per Service Read data request.
        /// The default value is 10000.
        /// </summary>
        public uint MaxNodesPerRead { get; set; }

        /// <summary>
        /// Maximum number of nodes per Service Write data request.
        /// The default value is 10000.
        /// </summary>
        public uint MaxNodesPerWrite { get; set; }

        /// <summary>
        /// Maximum number of methods to call per call request.
        /// The default value is 10000.
        /// </summary>
        public uint MaxNodesPerMethodCall { get; set; }

        /// <summary>
        /// The maximum number of nodes per Service HistoryRead request.
        /// </summary>
        public uint MaxNodesPerHistoryDataRead { get; set; }

        /// <summary>
        /// The maximum number of nodes per Service HistoryUpdate request.
        /// </summary>
        public uint MaxNodesPerHistoryDataUpdate { get; set; }

        /// <summary>
        /// The maximum number of nodes per Service HistoryRead request.
        /// </summary>
        public uint MaxNodesPerHistoryEventRead { get; set; }

        /// <summary>
        /// The maximum number of nodes per Service HistoryUpdate request.
        /// </summary>
        public uint MaxNodesPerHistoryEventUpdate { get; set; }

        /// <summary>
        /// Maximum number of monitored items per call.
        /// </summary>
        public uint MaxMonitoredItemsPerCall { get; set; }

        /// <summary>
        /// Maximum number of nodes per Service NodeManagement request.
        /// </summary>
        public uint MaxNodesPerNodeManagement { get; set; }

        /// <summary>
        /// Maximum number of nodes per Service RegisterNodes request.
        /// </summary>
        public uint MaxNodesPerRegisterNodes { get; set; }

        /// <summary>
        /// Maximum number of continuation points for Service Browse requests.
        /// </summary>
        public uint MaxBrowseContinuationPoints { get; set; }

        /// <summary>
        /// Maximum number of continuation points for Service HistoryRead requests.
        /// </summary>
        public uint MaxHistoryContinuationPoints { get; set; }
        
        /// <summary>
        /// Maximum number of continuation points for Service Query requests.
        /// </summary>
        public uint MaxQueryContinuationPoints { get; set; }

        /// <summary>
        /// The maximum number of values that should be returned in a HistoryDataRead response.
        /// </summary>
        public uint MaxHistoryDataValuesPerRead { get; set; }

        /// <summary>
        /// The maximum number of event instances that should be returned in a HistoryEventRead response.
        /// </summary>
        public uint MaxHistoryEventsPerRead { get; set; }

        #endregion
    }
}
