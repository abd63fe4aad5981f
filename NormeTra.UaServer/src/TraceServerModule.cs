using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Defines the trace module info for the NormeTra.UaServer module.
    /// </summary>
    public class TraceServerModuleInfo : TraceModuleInfo
    {
        /// <summary>
        /// Initializes the TraceServerModuleInfo.
        /// </summary>
        public TraceServerModuleInfo()
        {
            // Each trace module is told apart by this name, and it differs from the internal
            // module's name set below.
            Name = "NormeTra.Server";
        }
    }

    /// <summary>
    /// Defines the trace object to use for the NormeTra.UaServer module.
    /// </summary>
    public class TraceServer : TraceBase<TraceServerModuleInfo>
    {
    }

    /// <summary>
    /// Defines the trace module info for the NormeTra.UaServerInternal module.
    /// </summary>
    public class TraceServerInternalModuleInfo : TraceModuleInfo
    {
        /// <summary>
        /// Initializes the TraceServerInternalModuleInfo.
        /// </summary>
        public TraceServerInternalModuleInfo()
        {
            // A separate name lets internal server tracing be told apart from the public
            // NormeTra.Server module.
            Name = "NormeTra.ServerInternal";
        }
    }

    /// <summary>
    /// Defines the trace object to use for the NormeTra.UaServerInternal module.
    /// </summary>
    public class TraceServerInternal : TraceBase<TraceServerInternalModuleInfo>
    {
    }
}
