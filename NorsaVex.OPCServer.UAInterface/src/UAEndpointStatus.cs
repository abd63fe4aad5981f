/*
 * Pairs one server endpoint description with its status code, as built by getUAEndPoints.
 */
using NormeTra.UaBase;
using NormeTra.UaSchema;

namespace NorsaVex.OPCServer.UAInterface
{
    public class UAEndPointStatus
    {
        public StatusCode Status { get; set; }
        public EndpointDescription EndPointDescription { get; set; }
    }
}
