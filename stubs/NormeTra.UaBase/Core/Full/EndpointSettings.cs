// Stand-in for the SDK base (NormeTra.UaSchema): the endpoint section of an application's configuration (needs EndpointConfiguration of the server part).
using NormeTra.UaBase;

namespace NormeTra.UaSchema
{
    /// <summary>
    /// The endpoints a server offers.
    /// </summary>
    public class EndpointSettings
    {
        public EndpointConfiguration[] Endpoint { get; set; }
    }
}
