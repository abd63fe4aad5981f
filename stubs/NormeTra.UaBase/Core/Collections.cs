// Stand-in for the SDK base (NormeTra.UaBase): the list types of the core values.
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    public class DataValueCollection : List<DataValue>
    {
        public DataValueCollection() { }
        public DataValueCollection(int capacity) : base(capacity) { }
    }

    public class DiagnosticInfoCollection : List<DiagnosticInfo>
    {
        public DiagnosticInfoCollection() { }
        public DiagnosticInfoCollection(int capacity) : base(capacity) { }
    }

    public class LocalizedTextCollection : List<LocalizedText>
    {
        public LocalizedTextCollection(IEnumerable<LocalizedText> collection) : base(collection) { }
    }

    public class NodeIdCollection : List<NodeId>
    {
        public NodeIdCollection() { }
    }

    public class StatusCodeCollection : List<StatusCode>
    {
        public StatusCodeCollection() { }
        public StatusCodeCollection(int capacity) : base(capacity) { }
        public StatusCodeCollection(IEnumerable<StatusCode> collection) : base(collection) { }
    }

    public class StringCollection : List<string>
    {
        public StringCollection() { }
        public StringCollection(IEnumerable<string> collection) : base(collection) { }

        public static implicit operator StringCollection(string[] values)
        {
            return (values != null) ? new StringCollection(values) : null;
        }
    }

    public class UInt32Collection : List<uint>
    {
        public UInt32Collection() { }
    }

    public class VariantCollection : List<Variant>
    {
        public VariantCollection() { }
        public VariantCollection(IEnumerable<Variant> collection) : base(collection) { }
    }
}
