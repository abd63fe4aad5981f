/*
 * Pairs a local URL with a status string for one backend endpoint.
 */
using System.Runtime.Serialization;

namespace NorsaVex.OPCServer.TrayCommunicationLib
{
    public class TrayCommEndPoint
    {
        [DataMember]
        public string LocalUrl { get; set; }

        [DataMember]
        public string Status { get; set; }
    }
}
