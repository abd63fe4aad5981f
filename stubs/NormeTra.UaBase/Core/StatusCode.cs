// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA StatusCode, a 32-bit code with optional diagnostics.
using System;
using System.Globalization;
using System.Reflection;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A status code: severity in bits 30-31, the code in bits 16-29, the info bits below
    /// (bit 15 structure changed, bit 14 semantics changed). It may carry diagnostics that say
    /// why it was raised.
    /// </summary>
    public struct StatusCode : IEquatable<StatusCode>
    {
        private const uint SeverityMask = 0xC0000000;
        private const uint SeverityUncertain = 0x40000000;
        private const uint SeverityBad = 0x80000000;
        private const uint CodeBitsMask = 0xFFFF0000;
        private const uint StructureChangedBit = 0x00008000;
        private const uint SemanticsChangedBit = 0x00004000;

        private readonly uint m_code;
        private readonly StatusCodeDiagnostics m_diagnostics;

        public StatusCode(uint code)
        {
            m_code = code;
            m_diagnostics = null;
        }

        public StatusCode(uint code, string format, params object[] args)
            : this(code, null, Format(format, args), null)
        {
        }

        /// <summary>
        /// A StatusException keeps its own code and diagnostics; any other exception becomes
        /// BadUnexpectedError carrying the exception's message.
        /// </summary>
        public StatusCode(Exception e)
        {
            StatusException se = e as StatusException;

            if (se != null)
            {
                m_code = se.StatusCode.Code;
                m_diagnostics = new StatusCodeDiagnostics(se.SymbolicId, se.NamespaceUri, se.LocalizedText, se.AdditionalInfo, se.InnerStatus, se);
                return;
            }

            m_code = StatusCodes.BadUnexpectedError;
            m_diagnostics = (e != null) ? new StatusCodeDiagnostics(null, null, null, e.Message, StatusCodes.Good, e) : null;
        }

        public StatusCode(Exception e, uint code, string format, params object[] args)
            : this(code, null, Format(format, args), e)
        {
        }

        public StatusCode(uint code, string symbolicId, string namespaceUri, LocalizedText localizedText, string additionalInfo, StatusCode innerStatus)
        {
            m_code = code;
            m_diagnostics = new StatusCodeDiagnostics(symbolicId, namespaceUri, localizedText, additionalInfo, innerStatus, null);
        }

        private StatusCode(uint code, StatusCodeDiagnostics diagnostics)
        {
            m_code = code;
            m_diagnostics = diagnostics;
        }

        private StatusCode(uint code, string symbolicId, string additionalInfo, Exception e)
        {
            m_code = code;
            m_diagnostics = new StatusCodeDiagnostics(symbolicId, null, null, additionalInfo, StatusCodes.Good, e);
        }

        public static readonly StatusCode Good = new StatusCode(StatusCodes.Good);

        /// <summary>
        /// The whole 32-bit value.
        /// </summary>
        public uint Code { get { return m_code; } }

        /// <summary>
        /// The severity and code bits (the upper 16 bits), without the info bits.
        /// </summary>
        public uint CodeBits { get { return m_code & CodeBitsMask; } }

        /// <summary>
        /// Why the code was raised, or null for a bare code.
        /// </summary>
        public StatusCodeDiagnostics Diagnostics { get { return m_diagnostics; } }

        public bool StructureChanged { get { return (m_code & StructureChangedBit) != 0; } }
        public bool SemanticsChanged { get { return (m_code & SemanticsChangedBit) != 0; } }

        /// <summary>
        /// Replaces the upper 16 bits with those of the given code and keeps the info bits.
        /// </summary>
        public StatusCode SetCodeBits(uint codeBits)
        {
            return new StatusCode((m_code & ~CodeBitsMask) | (codeBits & CodeBitsMask), m_diagnostics);
        }

        public StatusCode SetStructureChanged(bool structureChanged)
        {
            return new StatusCode(structureChanged ? (m_code | StructureChangedBit) : (m_code & ~StructureChangedBit), m_diagnostics);
        }

        public StatusCode SetSemanticsChanged(bool semanticsChanged)
        {
            return new StatusCode(semanticsChanged ? (m_code | SemanticsChangedBit) : (m_code & ~SemanticsChangedBit), m_diagnostics);
        }

        public bool IsGood() { return (m_code & SeverityMask) == 0; }
        public bool IsBad() { return (m_code & SeverityBad) != 0; }
        public bool IsUncertain() { return (m_code & SeverityMask) == SeverityUncertain; }
        public bool IsNotBad() { return !IsBad(); }

        public static bool IsGood(StatusCode code) { return code.IsGood(); }
        public static bool IsBad(StatusCode code) { return code.IsBad(); }
        public static bool IsUncertain(StatusCode code) { return code.IsUncertain(); }
        public static bool IsNotBad(StatusCode code) { return code.IsNotBad(); }

        public static implicit operator StatusCode(uint code) { return new StatusCode(code); }
        public static implicit operator uint(StatusCode code) { return code.m_code; }

        public static bool operator ==(StatusCode a, StatusCode b) { return a.m_code == b.m_code; }
        public static bool operator !=(StatusCode a, StatusCode b) { return a.m_code != b.m_code; }
        public static bool operator ==(StatusCode a, uint b) { return a.m_code == b; }
        public static bool operator !=(StatusCode a, uint b) { return a.m_code != b; }
        public static bool operator ==(StatusCode a, int b) { return a.m_code == unchecked((uint)b); }
        public static bool operator !=(StatusCode a, int b) { return a.m_code != unchecked((uint)b); }
        public static bool operator ==(uint a, StatusCode b) { return a == b.m_code; }
        public static bool operator !=(uint a, StatusCode b) { return a != b.m_code; }

        public bool Equals(StatusCode other) { return m_code == other.m_code; }

        public override bool Equals(object obj)
        {
            if (obj is StatusCode) return m_code == ((StatusCode)obj).m_code;
            if (obj is uint) return m_code == (uint)obj;
            return false;
        }

        public override int GetHashCode() { return m_code.GetHashCode(); }

        /// <summary>
        /// The symbolic name of the code (from StatusCodes) or its hex value, plus the info bits
        /// when set.
        /// </summary>
        public override string ToString()
        {
            string name = LookupSymbolicId(CodeBits) ?? String.Format(CultureInfo.InvariantCulture, "0x{0:X8}", CodeBits);

            if ((m_code & 0x0000FFFF) != 0)
            {
                name += String.Format(CultureInfo.InvariantCulture, " [0x{0:X4}]", m_code & 0x0000FFFF);
            }

            return name;
        }

        /// <summary>
        /// With diagnostics: the code followed by the text, additional information and inner
        /// status it carries.
        /// </summary>
        public string ToString(bool includeDiagnostics)
        {
            string text = ToString();

            if (!includeDiagnostics || m_diagnostics == null)
            {
                return text;
            }

            if (!LocalizedText.IsNullOrEmpty(m_diagnostics.LocalizedText))
            {
                text += " " + m_diagnostics.LocalizedText.Text;
            }

            if (!String.IsNullOrEmpty(m_diagnostics.AdditionalInfo))
            {
                text += " (" + m_diagnostics.AdditionalInfo + ")";
            }

            if (m_diagnostics.InnerStatus.Code != StatusCodes.Good)
            {
                text += " <= " + m_diagnostics.InnerStatus.ToString(true);
            }

            return text;
        }

        /// <summary>
        /// The name StatusCodes gives the code bits, or null.
        /// </summary>
        public static string LookupSymbolicId(uint code)
        {
            foreach (FieldInfo field in typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.IsLiteral && (uint)field.GetRawConstantValue() == (code & CodeBitsMask))
                {
                    return field.Name;
                }
            }

            return null;
        }

        private static string Format(string format, object[] args)
        {
            if (format == null || args == null || args.Length == 0)
            {
                return format;
            }

            return String.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>
    /// The diagnostics a StatusCode carries: what a DiagnosticInfo is built from.
    /// </summary>
    public sealed class StatusCodeDiagnostics
    {
        public StatusCodeDiagnostics(string symbolicId, string namespaceUri, LocalizedText localizedText, string additionalInfo, StatusCode innerStatus, Exception exception)
        {
            SymbolicId = symbolicId;
            NamespaceUri = namespaceUri;
            LocalizedText = localizedText;
            AdditionalInfo = additionalInfo;
            InnerStatus = innerStatus;
            Exception = exception;
        }

        public string SymbolicId { get; private set; }
        public string NamespaceUri { get; private set; }
        public LocalizedText LocalizedText { get; private set; }
        public string AdditionalInfo { get; private set; }
        public StatusCode InnerStatus { get; private set; }
        public Exception Exception { get; private set; }
    }
}
