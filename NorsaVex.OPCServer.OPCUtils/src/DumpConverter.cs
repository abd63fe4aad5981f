/*
 * Renders a byte array as hex dump text: an optional header row of column numbers, then one line
 * per BytesPerLine bytes with an optional hex offset, the bytes in hex and an optional character
 * column. Output accumulates in the instance StringBuilder, so the static Convert makes a new
 * instance for each call.
 */
using System.Text;

namespace NorsaVex.OPCServer.OPCUtils
{
    public class DumpConverter
    {
        private bool ShowHeader { get; set; } = true;

        private bool ShowOffset { get; set; } = true;

        private bool ShowASCII { get; set; } = true;

        private int BytesPerLine { get; set; } = 16;

        private readonly StringBuilder sb = new StringBuilder();

        private DumpConverter()
        {
        }

        /// <summary>
        /// A null array gives "&lt;null&gt;", and an empty one gives only the header. bytesPerLine
        /// must be positive because it is used as a divisor.
        /// </summary>
        public static string Convert(byte[] values, int bytesPerLine = 16, bool showHeader = true, bool showOffset = true, bool showASCII = true)
        {
            if (values == null) return "<null>";
            var converter = new DumpConverter
            {
                ShowHeader = showHeader,
                ShowOffset = showOffset,
                ShowASCII = showASCII,
                BytesPerLine = bytesPerLine
            };
            return converter.Convert(values);
        }

        private string Convert(byte[] values)
        {
            if (ShowHeader)
            {
                WriteHeader();
            }

            WriteBody(values);
            return sb.ToString();
        }

        private void WriteHeader()
        {
            if (ShowOffset)
            {
                sb.Append("Offset(h)  ");
            }
            for (int i = 0; i < BytesPerLine; i++)
            {
                // The mask keeps labels to two hex digits, so past 256 columns they wrap back to
                // 00.
                sb.Append($"{(i & 0xFF):X2}");
                if (i + 1 < BytesPerLine)
                {
                    sb.Append(" ");
                }
            }
            sb.AppendLine();
        }

        private void WriteBody(byte[] values)
        {
            var length = values.Length;
            var index = 0;

            if (length == 0) return;

            do
            {
                // The offset is eight hex digits plus three spaces, the same eleven characters as
                // the "Offset(h)  " label, so the columns line up.
                if (ShowOffset && index % BytesPerLine == 0)
                {
                    WriteOffset(index);
                }

                WriteByte(values[index++]);

                if (index % BytesPerLine == 0 || index == length)
                {
                    if (ShowASCII)
                    {
                        WriteASCII(values, index);
                    }

                    sb.AppendLine();
                }
            } while (index < length);
        }

        private void WriteOffset(int index)
        {
            sb.Append($"{index:X8}   ");
        }

        private void WriteByte(byte val)
        {
            sb.Append($"{val:X2} ");
        }

        private void WriteASCII(byte[] values, int index)
        {
            // index is one past the last byte written. For 20 bytes at 16 per line, lineIndex =
            // (19/16)*16 = 16 and bytesInLine = 4, so 36 spaces fill the 12 missing
            // three-character cells.
            var lineIndex = ((index - 1) / BytesPerLine) * BytesPerLine;
            var bytesInLine = index - lineIndex;
            sb.Append(new string(' ', (BytesPerLine - bytesInLine) * 3));
            sb.Append("   ");
            for (int i = 0; i < bytesInLine; i++)
            {
                sb.Append(TranslateToASCII(values[lineIndex + i]));
            }
        }

        private string TranslateToASCII(byte b)
        {
            // Bytes below 32 print as a dot, and the rest are decoded singly with code page 1252.
            return b >= 32 ? Encoding.GetEncoding(1252).GetString(new[] { b }) : ".";
        }
    }
}
