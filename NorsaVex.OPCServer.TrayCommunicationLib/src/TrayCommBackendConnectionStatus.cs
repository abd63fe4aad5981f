/*
 * Describes one backend connection in the server status: the plant name, the remote and local
 * URLs, and a status string.
 */
using System.Runtime.Serialization;

namespace NorsaVex.OPCServer.TrayCommunicationLib
{
    public class TrayCommBackendConnectionStatus
    {

        [DataMember]
        public string Plantname { get; set; }

        [DataMember]
        public string RemoteUrl { get; set; }

        [DataMember]
        public string LocalUrl { get; set; }

        [DataMember]
        public string Status { get; set; }
    }
}
