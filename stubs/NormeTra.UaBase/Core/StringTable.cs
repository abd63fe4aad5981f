// Stand-in for the SDK base (NormeTra.UaBase): the string tables of OPC UA (namespace URIs, server URIs).
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A list of URIs addressed by index.
    /// </summary>
    public class StringTable : List<string>
    {
        public StringTable()
        {
        }

        public StringTable(IEnumerable<string> values)
            : base(values)
        {
        }

        /// <summary>
        /// The index of the string, appending it when absent.
        /// </summary>
        public int GetIndexOrAppend(string value)
        {
            lock (this)
            {
                int index = IndexOf(value);

                if (index < 0)
                {
                    Add(value);
                    index = Count - 1;
                }

                return index;
            }
        }
    }

    /// <summary>
    /// The namespace URIs of a server; index 0 is always the OPC UA namespace.
    /// </summary>
    public class NamespaceTable : StringTable
    {
        public NamespaceTable()
        {
            Add(Namespaces.OpcUa);
        }
    }
}
