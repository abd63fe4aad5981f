/*
 * Holds descriptive strings about one client session and formats them into a single text line.
 */
using System;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NorsaVex.OPCServer.UAInterface;

namespace NorsaVex.OPCServer.UAInterface
{
    public class UASessionInfo
    {
        public String SessionName
        {
            get;
            set;
        }
        
        public String TransportProtocolUri
        {
            get;
            set;
        }
        
        public String SecurityPolicyUri
        {
            get;
            set;
        }
        
        public String SecurityMode
        {
            get;
            set;
        }
        
        public String Identity
        {
            get;
            set;
        }
        
        /// <summary>
        /// Each property is inserted as it stands, and String.Format writes a null argument as
        /// empty text, so an unset field leaves a gap instead of throwing.
        /// </summary>
        public String Dump()
        {
            return String.Format("session name: {0}, transport protocol: {1}, security policy {2}, security mode {3}, identity: {4}", SessionName, TransportProtocolUri, SecurityPolicyUri, SecurityMode, Identity);
        }
    }   
}
