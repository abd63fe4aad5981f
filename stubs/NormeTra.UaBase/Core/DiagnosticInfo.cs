// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA DiagnosticInfo and StatusResult.
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Why an operation failed, as sent to a client: the strings are indices into the
    /// response's string table (-1 for none).
    /// </summary>
    public partial class DiagnosticInfo
    {
        public int SymbolicId { get; private set; } = -1;
        public int NamespaceUri { get; private set; } = -1;
        public int Locale { get; private set; } = -1;
        public int LocalizedText { get; private set; } = -1;
        public string AdditionalInfo { get; private set; }
        public StatusCode InnerStatusCode { get; private set; }
        public DiagnosticInfo InnerDiagnosticInfo { get; private set; }
    }

    /// <summary>
    /// A status code with its diagnostics.
    /// </summary>
    public class StatusResult : ICloneable
    {
        public StatusCode StatusCode { get; set; }
        public DiagnosticInfo DiagnosticInfo { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
