// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the structures of the OPC UA information model (Parts 4, 5, 12), with the fields the server reads and writes.
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Describes an argument of a method (Part 3, Argument).
    /// </summary>
    public class Argument : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(296); } }

        /// <summary>
        /// This stub leaves out the Description field, which the OPC UA Argument structure also
        /// carries.
        /// </summary>
        public string Name { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public UInt32Collection ArrayDimensions { get; set; }
    }

    /// <summary>
    /// Information about the build of a server (Part 5, BuildInfo).
    /// </summary>
    public class BuildInfo : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(338); } }

        public string ProductUri { get; set; }
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    /// <summary>
    /// The status of a server (Part 5, ServerStatusDataType).
    /// </summary>
    public class ServerStatusDataType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(862); } }

        public DateTime StartTime { get; set; }
        public DateTime CurrentTime { get; set; }
        public ServerState State { get; set; }
        public BuildInfo BuildInfo { get; set; }
        public uint SecondsTillShutdown { get; set; }
        public LocalizedText ShutdownReason { get; set; }
    }

    /// <summary>
    /// Engineering units of an analog item (Part 8, EUInformation).
    /// </summary>
    public class EUInformation : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(887); } }

        /// <summary>
        /// This stub gives EUInformation no fields, while the OPC UA structure carries a namespace
        /// URI, a unit id, a display name and a description, so the clone holds only the type.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// A range of values (Part 8, Range).
    /// </summary>
    public class Range : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(884); } }

        public double Low { get; set; }
        public double High { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// A value of an enumeration and its name (Part 3, EnumValueType).
    /// </summary>
    public class EnumValueType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(7594); } }

        /// <summary>
        /// This stub leaves out the Description field, which the OPC UA EnumValueType structure
        /// also carries.
        /// </summary>
        public long Value { get; set; }
        public LocalizedText DisplayName { get; set; }
    }

    /// <summary>
    /// The offset of a local time (Part 3, TimeZoneDataType).
    /// </summary>
    public class TimeZoneDataType : EncodeableObject
    {
        /// <summary>
        /// This stub gives TimeZoneDataType no fields, while the OPC UA structure carries an offset
        /// and a flag that tells whether daylight saving is in that offset.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(8912); } }
    }

    /// <summary>
    /// The counters of a server's sessions and subscriptions (Part 5, ServerDiagnosticsSummaryDataType).
    /// </summary>
    public class ServerDiagnosticsSummaryDataType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(859); } }

        public uint ServerViewCount { get; set; }
        public uint CurrentSessionCount { get; set; }
        public uint CumulatedSessionCount { get; set; }
        public uint SecurityRejectedSessionCount { get; set; }
        public uint RejectedSessionCount { get; set; }
        public uint SessionTimeoutCount { get; set; }
        public uint SessionAbortCount { get; set; }
        public uint CurrentSubscriptionCount { get; set; }
        public uint CumulatedSubscriptionCount { get; set; }
        public uint PublishingIntervalCount { get; set; }
        public uint SecurityRejectedRequestsCount { get; set; }
        public uint RejectedRequestsCount { get; set; }
    }

    /// <summary>
    /// The diagnostics of a sampling interval (Part 5, SamplingIntervalDiagnosticsDataType).
    /// </summary>
    public class SamplingIntervalDiagnosticsDataType : EncodeableObject
    {
        /// <summary>
        /// This stub gives the type no fields, while the OPC UA structure carries a sampling
        /// interval and counts of its monitored items.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(856); } }
    }

    /// <summary>
    /// How often a service was called and how often it failed (Part 5, ServiceCounterDataType).
    /// </summary>
    public class ServiceCounterDataType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(871); } }

        public uint TotalCount { get; set; }
        public uint ErrorCount { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// The diagnostics of a session (Part 5, SessionDiagnosticsDataType).
    /// </summary>
    public class SessionDiagnosticsDataType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(865); } }

        public NodeId SessionId { get; set; }
        public string SessionName { get; set; }
        public ApplicationDescription ClientDescription { get; set; }
        public string ServerUri { get; set; }
        public string EndpointUrl { get; set; }
        public StringCollection LocaleIds { get; set; }
        public double ActualSessionTimeout { get; set; }
        public uint MaxResponseMessageSize { get; set; }
        public DateTime ClientConnectionTime { get; set; }
        public DateTime ClientLastContactTime { get; set; }
        public uint CurrentSubscriptionsCount { get; set; }
        public uint CurrentMonitoredItemsCount { get; set; }
        public uint CurrentPublishRequestsInQueue { get; set; }
        public ServiceCounterDataType TotalRequestCount { get; set; }
        public uint UnauthorizedRequestCount { get; set; }
        public ServiceCounterDataType ReadCount { get; set; }
        public ServiceCounterDataType HistoryReadCount { get; set; }
        public ServiceCounterDataType WriteCount { get; set; }
        public ServiceCounterDataType HistoryUpdateCount { get; set; }
        public ServiceCounterDataType CallCount { get; set; }
        public ServiceCounterDataType CreateMonitoredItemsCount { get; set; }
        public ServiceCounterDataType ModifyMonitoredItemsCount { get; set; }
        public ServiceCounterDataType SetMonitoringModeCount { get; set; }
        public ServiceCounterDataType SetTriggeringCount { get; set; }
        public ServiceCounterDataType DeleteMonitoredItemsCount { get; set; }
        public ServiceCounterDataType CreateSubscriptionCount { get; set; }
        public ServiceCounterDataType ModifySubscriptionCount { get; set; }
        public ServiceCounterDataType SetPublishingModeCount { get; set; }
        public ServiceCounterDataType PublishCount { get; set; }
        public ServiceCounterDataType RepublishCount { get; set; }
        public ServiceCounterDataType TransferSubscriptionsCount { get; set; }
        public ServiceCounterDataType DeleteSubscriptionsCount { get; set; }
        public ServiceCounterDataType AddNodesCount { get; set; }
        public ServiceCounterDataType AddReferencesCount { get; set; }
        public ServiceCounterDataType DeleteNodesCount { get; set; }
        public ServiceCounterDataType DeleteReferencesCount { get; set; }
        public ServiceCounterDataType BrowseCount { get; set; }
        public ServiceCounterDataType BrowseNextCount { get; set; }
        public ServiceCounterDataType TranslateBrowsePathsToNodeIdsCount { get; set; }
        public ServiceCounterDataType QueryFirstCount { get; set; }
        public ServiceCounterDataType QueryNextCount { get; set; }
        public ServiceCounterDataType RegisterNodesCount { get; set; }
        public ServiceCounterDataType UnregisterNodesCount { get; set; }
    }

    /// <summary>
    /// The security diagnostics of a session (Part 5, SessionSecurityDiagnosticsDataType).
    /// </summary>
    public class SessionSecurityDiagnosticsDataType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(868); } }

        public NodeId SessionId { get; set; }
        public string ClientUserIdOfSession { get; set; }
        public StringCollection ClientUserIdHistory { get; set; }
        public string AuthenticationMechanism { get; set; }
        public string Encoding { get; set; }
        public string TransportProtocol { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public byte[] ClientCertificate { get; set; }
    }

    /// <summary>
    /// The diagnostics of a subscription (Part 5, SubscriptionDiagnosticsDataType).
    /// </summary>
    public class SubscriptionDiagnosticsDataType : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(874); } }

        public NodeId SessionId { get; set; }
        public uint SubscriptionId { get; set; }
        public byte Priority { get; set; }
        public double PublishingInterval { get; set; }
        public uint MaxKeepAliveCount { get; set; }
        public uint MaxLifetimeCount { get; set; }
        public uint MaxNotificationsPerPublish { get; set; }
        public bool PublishingEnabled { get; set; }
        public uint ModifyCount { get; set; }
        public uint EnableCount { get; set; }
        public uint DisableCount { get; set; }
        public uint RepublishRequestCount { get; set; }
        public uint RepublishMessageRequestCount { get; set; }
        public uint RepublishMessageCount { get; set; }
        public uint TransferRequestCount { get; set; }
        public uint TransferredToAltClientCount { get; set; }
        public uint TransferredToSameClientCount { get; set; }
        public uint PublishRequestCount { get; set; }
        public uint DataChangeNotificationsCount { get; set; }
        public uint EventNotificationsCount { get; set; }
        public uint NotificationsCount { get; set; }
        public uint LatePublishRequestCount { get; set; }
        public uint CurrentKeepAliveCount { get; set; }
        public uint CurrentLifetimeCount { get; set; }
        public uint UnacknowledgedMessageCount { get; set; }
        public uint DiscardedMessageCount { get; set; }
        public uint MonitoredItemCount { get; set; }
        public uint DisabledMonitoredItemCount { get; set; }
        public uint MonitoringQueueOverflowCount { get; set; }
        public uint NextSequenceNumber { get; set; }
        public uint EventQueueOverFlowCount { get; set; }
    }

    /// <summary>
    /// A change of the address space (Part 5, ModelChangeStructureDataType).
    /// </summary>
    public class ModelChangeStructureDataType : EncodeableObject
    {
        /// <summary>
        /// This stub gives the type no fields, while the OPC UA structure names the affected node,
        /// its type and a verb for the change.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(877); } }
    }

    /// <summary>
    /// A change of a property that describes a value (Part 5, SemanticChangeStructureDataType).
    /// </summary>
    public class SemanticChangeStructureDataType : EncodeableObject
    {
        /// <summary>
        /// This stub gives the type no fields, while the OPC UA structure names the affected node
        /// and its type.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(897); } }
    }

    /// <summary>
    /// The diagnostics of a program (Part 10, ProgramDiagnosticDataType).
    /// </summary>
    public class ProgramDiagnosticDataType : EncodeableObject
    {
        /// <summary>
        /// This stub gives the type no fields, while the OPC UA structure carries the state and
        /// call details of a program.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(894); } }
    }

    /// <summary>
    /// A server of a redundant set (Part 5, RedundantServerDataType).
    /// </summary>
    public class RedundantServerDataType : EncodeableObject
    {
        /// <summary>
        /// This stub gives the type no fields, while the OPC UA structure carries a server id, a
        /// service level and a server state.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(853); } }
    }

    /// <summary>
    /// The certificates and revocation lists of a trust list (Part 12, TrustListDataType).
    /// </summary>
    public class TrustListDataType : EncodeableObject
    {
        public TrustListDataType()
        {
            TrustedCertificates = new List<byte[]>();
            TrustedCrls = new List<byte[]>();
            IssuerCertificates = new List<byte[]>();
            IssuerCrls = new List<byte[]>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(12554); } }

        public uint SpecifiedLists { get; set; }
        public List<byte[]> TrustedCertificates { get; set; }
        public List<byte[]> TrustedCrls { get; set; }
        public List<byte[]> IssuerCertificates { get; set; }
        public List<byte[]> IssuerCrls { get; set; }

        internal override void Encode(BinaryEncoder encoder)
        {
            encoder.WriteUInt32(SpecifiedLists);
            encoder.WriteByteStringArray(TrustedCertificates);
            encoder.WriteByteStringArray(TrustedCrls);
            encoder.WriteByteStringArray(IssuerCertificates);
            encoder.WriteByteStringArray(IssuerCrls);
        }

        internal override void Decode(BinaryDecoder decoder)
        {
            SpecifiedLists = decoder.ReadUInt32();
            TrustedCertificates = decoder.ReadByteStringArray();
            TrustedCrls = decoder.ReadByteStringArray();
            IssuerCertificates = decoder.ReadByteStringArray();
            IssuerCrls = decoder.ReadByteStringArray();
        }
    }

    /// <summary>
    /// Describes an OPC UA application (Part 4, ApplicationDescription).
    /// </summary>
    public class ApplicationDescription : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(308); } }

        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public LocalizedText ApplicationName { get; set; }
        public NormeTra.UaSchema.ApplicationType ApplicationType { get; set; }
        public string GatewayServerUri { get; set; }
        public StringCollection DiscoveryUrls { get; set; }

        public object Clone()
        {
            ApplicationDescription clone = (ApplicationDescription)MemberwiseClone();

            if (DiscoveryUrls != null)
            {
                clone.DiscoveryUrls = new StringCollection(DiscoveryUrls);
            }

            return clone;
        }
    }

    /// <summary>
    /// Describes an endpoint of a server (Part 4, EndpointDescription). UserData holds what the server attaches to it.
    /// </summary>
    public class EndpointDescription : EncodeableObject
    {
        public EndpointDescription()
        {
            UserIdentityTokens = new List<UserTokenPolicy>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(312); } }

        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; }
        public byte[] ServerCertificate { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public List<UserTokenPolicy> UserIdentityTokens { get; set; }
        public string TransportProfileUri { get; set; }
        public byte SecurityLevel { get; set; }
        public object UserData { get; set; }

        /// <summary>
        /// Returns the user token policy with the id, or null.
        /// </summary>
        public UserTokenPolicy FindUserTokenPolicy(string policyId)
        {
            if (UserIdentityTokens != null)
            {
                foreach (UserTokenPolicy policy in UserIdentityTokens)
                {
                    if (policy.PolicyId == policyId)
                    {
                        return policy;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The URL, security mode and security policy of the endpoint, as logged.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} [{1}, {2}]", EndpointUrl, SecurityMode, SecurityPolicyUri);
        }
    }

    /// <summary>
    /// A kind of user identity token an endpoint accepts (Part 4, UserTokenPolicy).
    /// </summary>
    public class UserTokenPolicy : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(304); } }

        /// <summary>
        /// This stub leaves out the issued token type and the issuer endpoint URL, which the OPC UA
        /// UserTokenPolicy structure also carries.
        /// </summary>
        public string PolicyId { get; set; }
        public UserTokenType TokenType { get; set; }
        public string SecurityPolicyUri { get; set; }
    }

    /// <summary>
    /// A server registered with a discovery server (Part 4, RegisteredServer).
    /// </summary>
    public class RegisteredServer : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(432); } }

        public string ServerUri { get; set; }
        public string ProductUri { get; set; }
        public LocalizedTextCollection ServerNames { get; set; }
        public NormeTra.UaSchema.ApplicationType ServerType { get; set; }
        public string GatewayServerUri { get; set; }
        public StringCollection DiscoveryUrls { get; set; }
        public string SemaphoreFilePath { get; set; }
        public bool IsOnline { get; set; }
    }

    /// <summary>
    /// A signature and the algorithm that made it (Part 4, SignatureData).
    /// </summary>
    public class SignatureData : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(456); } }

        public string Algorithm { get; set; }
        public byte[] Signature { get; set; }
    }

    /// <summary>
    /// A software certificate and its signature (Part 4, SignedSoftwareCertificate).
    /// </summary>
    public class SignedSoftwareCertificate : EncodeableObject
    {
        /// <summary>
        /// This stub gives the type no fields, while the OPC UA structure carries the certificate
        /// data and its signature.
        /// </summary>
        public override ExpandedNodeId TypeId { get { return DataTypeId(344); } }
    }

    /// <summary>
    /// The content of a validated software certificate.
    /// </summary>
    public class SoftwareCertificate
    {
    }
}
