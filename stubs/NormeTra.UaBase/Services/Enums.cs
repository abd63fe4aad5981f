// Stand-in for the OPC UA SDK base (NormeTra.UaBase): service enumerations, with the values of the OPC UA specification.
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The direction of the references to return (Part 4, BrowseDescription).
    /// </summary>
    public enum BrowseDirection
    {
        Forward = 0,
        Inverse = 1,
        Both = 2,
        Invalid = 3
    }

    /// <summary>
    /// The fields of a ReferenceDescription to return (Part 4, BrowseDescription resultMask).
    /// </summary>
    [Flags]
    public enum BrowseResultMask : uint
    {
        ReferenceTypeId = 1,
        IsForward = 2,
        NodeClass = 4,
        BrowseName = 8,
        DisplayName = 16,
        TypeDefinition = 32
    }

    /// <summary>
    /// What a browse handle refers to (the handle's Type): 0 is a node held in memory by its node manager.
    /// </summary>
    public static class BrowseHandleType
    {
        public const uint Node = 0;
    }

    /// <summary>
    /// The changes that trigger a data change notification (Part 4, DataChangeFilter).
    /// </summary>
    public enum DataChangeTrigger
    {
        Status = 0,
        StatusValue = 1,
        StatusValueTimestamp = 2
    }

    /// <summary>
    /// The deadband of a data change filter (Part 4, DataChangeFilter).
    /// </summary>
    public enum DeadbandType
    {
        None = 0,
        Absolute = 1,
        Percent = 2
    }

    /// <summary>
    /// The diagnostics a client asks for in RequestHeader.ReturnDiagnostics (Part 4, RequestHeader).
    /// </summary>
    [Flags]
    public enum DiagnosticsMasks : uint
    {
        None = 0,
        ServiceSymbolicId = 0x01,
        ServiceLocalizedText = 0x02,
        ServiceAdditionalInfo = 0x04,
        ServiceInnerStatusCode = 0x08,
        ServiceInnerDiagnostics = 0x10,
        OperationSymbolicId = 0x20,
        OperationLocalizedText = 0x40,
        OperationAdditionalInfo = 0x80,
        OperationInnerStatusCode = 0x100,
        OperationInnerDiagnostics = 0x200,
        OperationAll = OperationSymbolicId | OperationLocalizedText | OperationAdditionalInfo | OperationInnerStatusCode | OperationInnerDiagnostics
    }

    /// <summary>
    /// The operators of a ContentFilterElement (Part 4, FilterOperator).
    /// </summary>
    public enum FilterOperator
    {
        Equals = 0,
        IsNull = 1,
        GreaterThan = 2,
        LessThan = 3,
        GreaterThanOrEqual = 4,
        LessThanOrEqual = 5,
        Like = 6,
        Not = 7,
        Between = 8,
        InList = 9,
        And = 10,
        Or = 11,
        Cast = 12,
        InView = 13,
        OfType = 14,
        RelatedTo = 15,
        BitwiseAnd = 16,
        BitwiseOr = 17
    }

    /// <summary>
    /// The monitoring mode of a monitored item (Part 4, MonitoringMode).
    /// </summary>
    public enum MonitoringMode
    {
        Disabled = 0,
        Sampling = 1,
        Reporting = 2
    }

    /// <summary>
    /// The kind of history update (Part 11, PerformUpdateType).
    /// </summary>
    public enum PerformUpdateType
    {
        Insert = 1,
        Replace = 2,
        Update = 3,
        Delete = 4
    }

    /// <summary>
    /// The rights a node grants to its owner, its group and others (NodeAccessInfo). Read, Write and Browse have the
    /// bits of the server's user access masks; Execute is the right to call a method, the same bit as Call.
    /// </summary>
    [Flags]
    public enum PermissionType : uint
    {
        None = 0,
        Read = 0x2,
        Write = 0x4,
        Browse = 0x8,
        Call = 0x100,
        Execute = Call,
        ReceiveEvents = 0x400
    }

    /// <summary>
    /// The redundancy a server supports (Part 5, RedundancySupport).
    /// </summary>
    public enum RedundancySupport
    {
        None = 0,
        Cold = 1,
        Warm = 2,
        Hot = 3,
        Transparent = 4,
        HotAndMirrored = 5
    }

    /// <summary>
    /// The state of a server (Part 5, ServerState).
    /// </summary>
    public enum ServerState
    {
        Running = 0,
        Failed = 1,
        NoConfiguration = 2,
        Suspended = 3,
        Shutdown = 4,
        Test = 5,
        CommunicationFault = 6
    }

    /// <summary>
    /// The service a request belongs to.
    /// </summary>
    public enum ServiceType
    {
        Unknown = 0,
        CreateSession,
        ActivateSession,
        CloseSession,
        Cancel,
        AddNodes,
        AddReferences,
        DeleteNodes,
        DeleteReferences,
        Browse,
        BrowseNext,
        TranslateBrowsePathsToNodeIds,
        RegisterNodes,
        UnregisterNodes,
        QueryFirst,
        QueryNext,
        Read,
        HistoryRead,
        Write,
        HistoryUpdate,
        Call,
        CreateMonitoredItems,
        ModifyMonitoredItems,
        SetMonitoringMode,
        SetTriggering,
        DeleteMonitoredItems,
        CreateSubscription,
        ModifySubscription,
        SetPublishingMode,
        Publish,
        Republish,
        TransferSubscriptions,
        DeleteSubscriptions
    }

    /// <summary>
    /// The timestamps to return with a value (Part 4, TimestampsToReturn).
    /// </summary>
    public enum TimestampsToReturn
    {
        Source = 0,
        Server = 1,
        Both = 2,
        Neither = 3
    }

    /// <summary>
    /// The lists of a trust list (Part 12, TrustListMasks).
    /// </summary>
    [Flags]
    public enum TrustListMasks : uint
    {
        TrustedCertificates = 1,
        TrustedCrls = 2,
        IssuerCertificates = 4,
        IssuerCrls = 8,
        All = 15
    }

    /// <summary>
    /// The kind of user identity token (Part 4, UserTokenType).
    /// </summary>
    public enum UserTokenType
    {
        Anonymous = 0,
        UserName = 1,
        Certificate = 2,
        IssuedToken = 3
    }

    /// <summary>
    /// The security applied to messages (Part 4, MessageSecurityMode).
    /// </summary>
    public enum MessageSecurityMode
    {
        Invalid = 0,
        None = 1,
        Sign = 2,
        SignAndEncrypt = 3
    }

    /// <summary>
    /// The kind of OpenSecureChannel request (Part 4, SecurityTokenRequestType).
    /// </summary>
    public enum SecurityTokenRequestType
    {
        Issue = 0,
        Renew = 1
    }

    /// <summary>
    /// The modes of opening a file (Part 5, FileType Open method).
    /// </summary>
    [Flags]
    public enum FileAccessModes : byte
    {
        Read = 0x1,
        Write = 0x2,
        EraseExisting = 0x4,
        Append = 0x8
    }

    /// <summary>
    /// The format of the exception deviation of a historical data configuration (Part 11, ExceptionDeviationFormat).
    /// </summary>
    public enum ExceptionDeviationFormat
    {
        AbsoluteValue = 0,
        PercentOfValue = 1,
        PercentOfRange = 2,
        PercentOfEURange = 3,
        Unknown = 4
    }
}
