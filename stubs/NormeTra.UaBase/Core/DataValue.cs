// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA DataValue (a value with its status and timestamps).
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A value as read or reported: the value, its status code and the source and server
    /// timestamps (with their picoseconds).
    /// </summary>
    public partial class DataValue
    {
        public DataValue()
        {
            WrappedValue = Variant.Null;
        }

        public DataValue(Variant value)
        {
            WrappedValue = value;
        }

        /// <summary>
        /// A value-less result with the given status.
        /// </summary>
        public DataValue(StatusCode statusCode)
            : this()
        {
            StatusCode = statusCode;
        }

        public Variant WrappedValue { get; set; }

        /// <summary>
        /// The value itself; setting it works out the type info anew.
        /// </summary>
        public object Value
        {
            get { return WrappedValue.Value; }
            set { WrappedValue = new Variant(value); }
        }

        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public ushort SourcePicoseconds { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public ushort ServerPicoseconds { get; set; }

        public T GetValue<T>(T defaultValue)
        {
            return WrappedValue.GetValue(defaultValue);
        }

        public override string ToString()
        {
            return WrappedValue.ToString();
        }
    }
}
