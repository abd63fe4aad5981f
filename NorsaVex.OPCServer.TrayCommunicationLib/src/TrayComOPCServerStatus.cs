/*
 * Holds the status snapshot that getOPCServerStatus returns: lists of client endpoints, backend
 * connections, configured backend endpoints and sessions, plus a certificate flag. Endpoint and
 * session entries give their URL, security policy and mode as plain strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NorsaVex.OPCServer.TrayCommunicationLib
{
    public class TrayCommClientEndPointStatus
    {

        [DataMember]
        public string LocalUrl { get; set; }

        [DataMember]
        public string SecurityPolicyUri { get; set; }

        [DataMember]
        public string SecurityMode { get; set; }

        [DataMember]
        public string TransportProfileUri { get; set; }

        [DataMember]
        public string Status { get; set; }
    }


    public class TrayCommSessionStatus
    {
        [DataMember]
        public string SessionName { get; set; }

        [DataMember]
        public string TransportProfileUri { get; set; }

        [DataMember]
        public string SecurityPolicyUri { get; set; }

        [DataMember]
        public string SecurityMode { get; set; }

        [DataMember]
        public string Identity { get; set; }
    }

    public class TrayComOPCServerStatus
    {
        /// <summary>
        /// None of the lists has an initializer, so each one stays null until it is assigned.
        /// </summary>
        [DataMember]
        public List<TrayCommClientEndPointStatus> ClientEndPointStatus { get; set; }

        [DataMember]
        public List<TrayCommBackendConnectionStatus> BackendEndPointStatus { get; set; }

        [DataMember]
        public List<TrayCommEndPoint> ConfiguredBackendEndPoints { get; set; }

        [DataMember]
        public List<TrayCommSessionStatus> SessionStatus { get; set; }

        /// <summary>
        /// This stays false unless it is set.
        /// </summary>
        [DataMember]
        public bool CertificateOK { get; set; }

    }
}
