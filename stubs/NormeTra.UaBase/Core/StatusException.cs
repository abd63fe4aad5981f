// Stand-in for the SDK base (NormeTra.UaBase): the exception that carries an OPC UA status code.
using System;
using System.Globalization;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Thrown to end an operation with a status code; the message is the given text or the
    /// code's symbolic name.
    /// </summary>
    public class StatusException : Exception
    {
        public StatusException(uint code)
            : this(new StatusCode(code))
        {
        }

        public StatusException(uint code, string message)
            : base(message ?? new StatusCode(code).ToString())
        {
            StatusCode = code;
            AdditionalInfo = message;
        }

        /// <summary>
        /// Takes the code and the diagnostics the status code carries.
        /// </summary>
        public StatusException(StatusCode status)
            : base(MessageOf(status))
        {
            StatusCode = new StatusCode(status.Code);

            StatusCodeDiagnostics diagnostics = status.Diagnostics;

            if (diagnostics != null)
            {
                SymbolicId = diagnostics.SymbolicId;
                NamespaceUri = diagnostics.NamespaceUri;
                LocalizedText = diagnostics.LocalizedText;
                AdditionalInfo = diagnostics.AdditionalInfo;
                InnerStatus = diagnostics.InnerStatus;
            }
        }

        public StatusException(Exception innerException, uint code, string format, params object[] args)
            : base(String.Format(CultureInfo.InvariantCulture, format, args), innerException)
        {
            StatusCode = code;
            AdditionalInfo = Message;
        }

        public StatusCode StatusCode { get; private set; }
        public string SymbolicId { get; private set; }
        public string NamespaceUri { get; private set; }
        public LocalizedText LocalizedText { get; private set; }
        public string AdditionalInfo { get; private set; }
        public StatusCode InnerStatus { get; private set; }

        private static string MessageOf(StatusCode status)
        {
            if (status.Diagnostics != null && !String.IsNullOrEmpty(status.Diagnostics.AdditionalInfo))
            {
                return status.Diagnostics.AdditionalInfo;
            }

            return status.ToString();
        }
    }
}
