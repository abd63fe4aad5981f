// Stand-in for the OPC UA SDK base (NormeTra.UaBase): lists of the service structures.
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    public class AddNodesItemCollection : List<AddNodesItem>
    {
    }

    public class AddNodesResultCollection : List<AddNodesResult>
    {
        public AddNodesResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class AddReferencesItemCollection : List<AddReferencesItem>
    {
    }

    public class DeleteNodesItemCollection : List<DeleteNodesItem>
    {
    }

    public class DeleteReferencesItemCollection : List<DeleteReferencesItem>
    {
    }

    public class ApplicationDescriptionCollection : List<ApplicationDescription>
    {
    }

    public class EndpointDescriptionCollection : List<EndpointDescription>
    {
    }

    public class BrowseResultCollection : List<BrowseResult>
    {
        public BrowseResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class BrowsePathResultCollection : List<BrowsePathResult>
    {
        public BrowsePathResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class CallMethodResultCollection : List<CallMethodResult>
    {
        public CallMethodResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class HistoryReadResultCollection : List<HistoryReadResult>
    {
        public HistoryReadResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class HistoryUpdateResultCollection : List<HistoryUpdateResult>
    {
        public HistoryUpdateResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class MonitoredItemCreateResultCollection : List<MonitoredItemCreateResult>
    {
        public MonitoredItemCreateResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class MonitoredItemModifyResultCollection : List<MonitoredItemModifyResult>
    {
        public MonitoredItemModifyResultCollection(int capacity) : base(capacity)
        {
        }
    }

    public class MonitoredItemNotificationCollection : List<MonitoredItemNotification>
    {
        public MonitoredItemNotificationCollection()
        {
        }

        public MonitoredItemNotificationCollection(int capacity) : base(capacity)
        {
        }
    }

    public class ParsingResultCollection : List<ParsingResult>
    {
    }

    public class QueryDataSetCollection : List<QueryDataSet>
    {
    }

    public class TransferResultCollection : List<TransferResult>
    {
    }

    public class SignedSoftwareCertificateCollection : List<SignedSoftwareCertificate>
    {
    }

    public class SamplingIntervalDiagnosticsDataTypeCollection : List<SamplingIntervalDiagnosticsDataType>
    {
    }

    public class SessionDiagnosticsDataTypeCollection : List<SessionDiagnosticsDataType>
    {
    }

    public class SessionSecurityDiagnosticsDataTypeCollection : List<SessionSecurityDiagnosticsDataType>
    {
    }

    public class SubscriptionDiagnosticsDataTypeCollection : List<SubscriptionDiagnosticsDataType>
    {
    }
}
