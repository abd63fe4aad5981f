// Stand-in for the SDK base (NormeTra.UaBase): the DiagnosticInfo constructor that needs the service enum DiagnosticsMasks.
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    public partial class DiagnosticInfo
    {
        /// <summary>
        /// Builds the diagnostics of a status code, keeping only what the masks ask for (the
        /// service-level bits, or the operation-level bits when not service level) and adding
        /// its strings to the string table.
        /// </summary>
        public DiagnosticInfo(StatusCode status, DiagnosticsMasks diagnosticsMasks, bool serviceLevel, IList<string> stringTable)
        {
            StatusCodeDiagnostics diagnostics = status.Diagnostics;

            if (diagnostics == null)
            {
                return;
            }

            // the operation-level bits are the service-level bits shifted by five.
            uint masks = (uint)diagnosticsMasks;

            if (!serviceLevel)
            {
                masks >>= 5;
            }

            if ((masks & 0x01) != 0)
            {
                SymbolicId = IndexOf(stringTable, diagnostics.SymbolicId);
                NamespaceUri = IndexOf(stringTable, diagnostics.NamespaceUri);
            }

            if ((masks & 0x02) != 0 && diagnostics.LocalizedText != null)
            {
                Locale = IndexOf(stringTable, diagnostics.LocalizedText.Locale);
                LocalizedText = IndexOf(stringTable, diagnostics.LocalizedText.Text);
            }

            if ((masks & 0x04) != 0)
            {
                AdditionalInfo = diagnostics.AdditionalInfo;
            }

            if ((masks & 0x08) != 0)
            {
                InnerStatusCode = diagnostics.InnerStatus;
            }

            if ((masks & 0x10) != 0 && diagnostics.InnerStatus.Diagnostics != null)
            {
                InnerDiagnosticInfo = new DiagnosticInfo(diagnostics.InnerStatus, diagnosticsMasks, serviceLevel, stringTable);
            }
        }

        private static int IndexOf(IList<string> stringTable, string value)
        {
            if (value == null || stringTable == null)
            {
                return -1;
            }

            int index = stringTable.IndexOf(value);

            if (index < 0)
            {
                stringTable.Add(value);
                index = stringTable.Count - 1;
            }

            return index;
        }
    }
}
