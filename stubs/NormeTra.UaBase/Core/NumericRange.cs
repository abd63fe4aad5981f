// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA NumericRange (index ranges such as "2", "1:3" or "0:1,2:4").
using System;
using System.Globalization;

namespace NormeTra.UaBase
{
    /// <summary>
    /// An index range: per dimension a single index or an inclusive "begin:end" pair (begin
    /// below end). The first dimension selects array elements, or the characters or bytes of a
    /// scalar string or byte string; a second dimension selects within string or byte string
    /// elements.
    /// </summary>
    public class NumericRange
    {
        private readonly int[] m_begins;
        private readonly int[] m_ends;

        private NumericRange(int[] begins, int[] ends)
        {
            m_begins = begins;
            m_ends = ends;
        }

        /// <summary>
        /// The range that selects everything.
        /// </summary>
        public static readonly NumericRange Empty = new NumericRange(new int[0], new int[0]);

        public bool IsEmpty { get { return m_begins.Length == 0; } }

        /// <summary>
        /// Parses the text form; null or empty text gives Empty, malformed text throws a
        /// StatusException with BadIndexRangeInvalid.
        /// </summary>
        public static NumericRange Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return Empty;
            }

            string[] dimensions = text.Split(',');
            int[] begins = new int[dimensions.Length];
            int[] ends = new int[dimensions.Length];

            for (int ii = 0; ii < dimensions.Length; ii++)
            {
                string[] bounds = dimensions[ii].Split(':');

                if (bounds.Length > 2
                    || !TryParseIndex(bounds[0], out begins[ii])
                    || (bounds.Length == 2 && (!TryParseIndex(bounds[1], out ends[ii]) || ends[ii] <= begins[ii])))
                {
                    throw new StatusException(StatusCodes.BadIndexRangeInvalid, "Invalid index range: " + text);
                }

                if (bounds.Length == 1)
                {
                    ends[ii] = begins[ii];
                }
            }

            return new NumericRange(begins, ends);
        }

        /// <summary>
        /// Replaces the value with the selected part. BadIndexRangeNoData when the range starts
        /// beyond the value (an end beyond it is cut off), BadIndexRangeInvalid when the ranges do
        /// not fit the value's shape.
        /// </summary>
        public StatusCode ApplyRange(ref object value)
        {
            if (IsEmpty)
            {
                return StatusCodes.Good;
            }

            if (value == null)
            {
                return StatusCodes.BadIndexRangeNoData;
            }

            if (m_begins.Length > 2)
            {
                return StatusCodes.BadIndexRangeInvalid;
            }

            if (value is string || value is byte[])
            {
                if (m_begins.Length != 1)
                {
                    return StatusCodes.BadIndexRangeInvalid;
                }

                return Select(ref value, 0);
            }

            Array array = value as Array;

            if (array == null || array.Rank != 1)
            {
                return StatusCodes.BadIndexRangeInvalid;
            }

            StatusCode result = Select(ref value, 0);

            if (StatusCode.IsBad(result) || m_begins.Length == 1)
            {
                return result;
            }

            // the second dimension selects within each string or byte string element.
            Array elements = (Array)value;
            Type elementType = elements.GetType().GetElementType();

            if (elementType != typeof(string) && elementType != typeof(byte[]))
            {
                return StatusCodes.BadIndexRangeInvalid;
            }

            for (int ii = 0; ii < elements.Length; ii++)
            {
                object element = elements.GetValue(ii);

                if (element == null || StatusCode.IsBad(Select(ref element, 1)))
                {
                    return StatusCodes.BadIndexRangeNoData;
                }

                elements.SetValue(element, ii);
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Writes the source into the selected part of a copy of the destination. The source must
        /// be of the destination's kind and exactly as long as the range (BadIndexRangeInvalid);
        /// a range beyond the destination gives BadIndexRangeNoData.
        /// </summary>
        public StatusCode UpdateRange(ref object destination, object source)
        {
            if (IsEmpty)
            {
                destination = source;
                return StatusCodes.Good;
            }

            if (m_begins.Length != 1)
            {
                return StatusCodes.BadIndexRangeInvalid;
            }

            int count = m_ends[0] - m_begins[0] + 1;
            string text = destination as string;

            if (text != null)
            {
                string part = source as string;

                if (part == null || part.Length != count)
                {
                    return StatusCodes.BadIndexRangeInvalid;
                }

                if (m_ends[0] >= text.Length)
                {
                    return StatusCodes.BadIndexRangeNoData;
                }

                destination = text.Substring(0, m_begins[0]) + part + text.Substring(m_ends[0] + 1);
                return StatusCodes.Good;
            }

            Array target = destination as Array;
            Array values = source as Array;

            if (target == null || values == null || target.Rank != 1 || values.GetType() != target.GetType() || values.Length != count)
            {
                return StatusCodes.BadIndexRangeInvalid;
            }

            if (m_ends[0] >= target.Length)
            {
                return StatusCodes.BadIndexRangeNoData;
            }

            Array copy = (Array)target.Clone();
            Array.Copy(values, 0, copy, m_begins[0], count);
            destination = copy;
            return StatusCodes.Good;
        }

        public override string ToString()
        {
            string[] dimensions = new string[m_begins.Length];

            for (int ii = 0; ii < m_begins.Length; ii++)
            {
                dimensions[ii] = (m_begins[ii] == m_ends[ii])
                    ? m_begins[ii].ToString(CultureInfo.InvariantCulture)
                    : m_begins[ii].ToString(CultureInfo.InvariantCulture) + ":" + m_ends[ii].ToString(CultureInfo.InvariantCulture);
            }

            return String.Join(",", dimensions);
        }

        /// <summary>
        /// Selects the range of one dimension from a string, byte string or one-dimensional array.
        /// </summary>
        private StatusCode Select(ref object value, int dimension)
        {
            int begin = m_begins[dimension];
            string text = value as string;

            if (text != null)
            {
                if (begin >= text.Length)
                {
                    return StatusCodes.BadIndexRangeNoData;
                }

                value = text.Substring(begin, Math.Min(m_ends[dimension], text.Length - 1) - begin + 1);
                return StatusCodes.Good;
            }

            Array array = (Array)value;

            if (begin >= array.Length)
            {
                return StatusCodes.BadIndexRangeNoData;
            }

            int count = Math.Min(m_ends[dimension], array.Length - 1) - begin + 1;
            Array part = Array.CreateInstance(array.GetType().GetElementType(), count);
            Array.Copy(array, begin, part, 0, count);
            value = part;
            return StatusCodes.Good;
        }

        private static bool TryParseIndex(string text, out int index)
        {
            return Int32.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out index);
        }
    }
}
