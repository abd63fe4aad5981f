// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard ObjectTypes (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The NodeIds of the standard ObjectTypes used by the server.
    /// </summary>
    public static class ObjectTypeIds
    {
        public static readonly NodeId BaseObjectType = new NodeId(58u, 0);
        public static readonly NodeId FolderType = new NodeId(61u, 0);
        public static readonly NodeId DataTypeEncodingType = new NodeId(76u, 0);
        public static readonly NodeId SessionDiagnosticsObjectType = new NodeId(ObjectTypes.SessionDiagnosticsObjectType, 0);
        public static readonly NodeId BaseEventType = new NodeId(2041u, 0);
        public static readonly NodeId AuditSessionEventType = new NodeId(2069u, 0);
        public static readonly NodeId AuditCreateSessionEventType = new NodeId(2071u, 0);
        public static readonly NodeId AuditActivateSessionEventType = new NodeId(2075u, 0);
        public static readonly NodeId AggregateFunctionType = new NodeId(2340u, 0);
        public static readonly NodeId ConditionType = new NodeId(2782u, 0);
        public static readonly NodeId RefreshStartEventType = new NodeId(2787u, 0);
        public static readonly NodeId RefreshEndEventType = new NodeId(2788u, 0);
        public static readonly NodeId EventQueueOverflowEventType = new NodeId(3035u, 0);
        public static readonly NodeId CertificateGroupType = new NodeId(12555u, 0);
        public static readonly NodeId ApplicationCertificateType = new NodeId(12557u, 0);
        public static readonly NodeId HttpsCertificateType = new NodeId(12558u, 0);
    }
}
