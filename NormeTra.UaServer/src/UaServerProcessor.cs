using System;
using System.Collections;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region HistoryDataRawReader Class

    /// <summary>
    /// Reads history data raw enumerator.
    /// </summary>
    public class HistoryDataRawReader
    {
        /// <summary>
        /// A history data source.
        /// </summary>
        private IHistoryDataSource m_datasource;

        /// <summary>
        /// A history data enumerator.
        /// </summary>
        private IHistoryDataEnumerator m_enumerator;

        /// <summary>
        /// Whether is size limited.
        /// </summary>
        private bool m_sizeLimited;

        /// <summary>
        /// Whether is return bounds.
        /// </summary>
        private bool m_returnBounds;

        /// <summary>
        /// Whether is time flows backward.
        /// </summary>
        private bool m_timeFlowsBackward;

        /// <summary>
        /// Whether is read modification info.
        /// </summary>
        private bool m_isReadModified;

        /// <summary>
        /// Whether has been traversed.
        /// </summary>
        private bool m_done;

        /// <summary>
        /// The start time.
        /// </summary>
        private DateTime m_startTime;

        /// <summary>
        /// The end time.
        /// </summary>
        private DateTime m_endTime;

        /// <summary>
        /// The number of return.
        /// </summary>
        private uint m_numValuesPerNode;

        /// <summary>
        /// The timestamp.
        /// </summary>
        private DateTime m_timestamp;

        /// <summary>
        /// The count value.
        /// </summary>
        private int m_count;

        /// <summary>
        /// The current value.
        /// </summary>
        private DataValue m_currentValue;

        /// <summary>
        /// The modification information.
        /// </summary>
        private ModificationInfo m_modificationInfo;

        #region public Methods

        /// <summary>
        /// Initialize the history data raw reader.
        /// </summary>
        /// <param name="context">A request context.</param>
        /// <param name="datasource">A history data source.</param>
        /// <param name="details">A detail read raw modified.</param>
        public void Initialize(RequestContext context, IHistoryDataSource datasource, ReadRawModifiedDetails details)
        {
            // With either time left at MinValue the range is open at one end, so NumValuesPerNode
            // is the only stop condition on that side.
            m_sizeLimited = (details.StartTime == DateTime.MinValue) ||
                (details.EndTime == DateTime.MinValue);
            // Bound markers are only produced for raw reads that ask for them; a modified read
            // never gets them, even when ReturnBounds is set.
            m_returnBounds = ((details.IsReadModified) || (!details.ReturnBounds)) ? false : true;
            // A missing start time reads backward, as does an end time earlier than the start. A
            // missing end time alone reads forward.
            m_timeFlowsBackward = (details.StartTime == DateTime.MinValue) ||
                ((details.EndTime != DateTime.MinValue) && (details.EndTime < details.StartTime));

            m_startTime = details.StartTime;
            m_endTime = details.EndTime;
            m_numValuesPerNode = details.NumValuesPerNode;
            m_isReadModified = details.IsReadModified;

            m_datasource = datasource;
            // The enumerator is placed at the first stored value at or after the start time, or
            // before the start when the store is empty.
            m_enumerator = m_datasource.GetEnumerator(context, m_startTime);

            m_count = 0;
            m_done = false;
        }

        /// <summary>
        /// Move forward to the next entry in the enumeration.
        /// </summary>
        /// <returns>Returns false if there are no more entries or the reverse of the move caused the
        /// reader to move out of bounds (specified by the start and end times).</returns>
        public bool Next()
        {
            // Once the end has been reached, the reader reports false once and clears the flag. A
            // later call resumes from m_timestamp rather than staying finished.
            if (m_done)
            {
                m_done = false;
                return false;
            }

            DataValue dataValue = null;

            // m_timestamp is MinValue only before the first call after Initialize or Move, so this
            // branch decides between continuing and positioning at the start.
            if (m_timestamp != DateTime.MinValue)
            {
                // This check runs before any move, so a size-limited read returns at most
                // NumValuesPerNode values, bound markers included.
                if ((m_sizeLimited) && (m_count >= m_numValuesPerNode))
                {
                    return false;
                }

                if (m_timeFlowsBackward)
                {
                    // Reading backward, the end time is the lower limit; reaching it or passing
                    // below it stops the read.
                    if ((m_endTime != DateTime.MinValue) && (m_timestamp <= m_endTime))
                    {
                        return false;
                    }
                }
                else
                {
                    if ((m_endTime != DateTime.MinValue) && (m_timestamp >= m_endTime))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // initialize reader.

                m_timestamp = m_startTime;

                // return an empty value at the start of the range.

                if (m_returnBounds)
                {
                    dataValue = m_enumerator.GetValue();

                    // The enumerator points at the first value at or after the start. For a
                    // forward start bound, a later value means the bound is the previous value, so
                    // the reader steps back to it.
                    if ((!m_timeFlowsBackward) && (dataValue != null) && (dataValue.SourceTimestamp > m_timestamp))
                    {
                        if (m_enumerator.MoveBack())
                        {
                            dataValue = m_enumerator.GetValue();
                        }
                    }

                    // There is no value to use as a bound, so a BadBoundNotFound marker stamped
                    // with the start time takes its place.
                    if (dataValue == null)
                    {
                        dataValue = new DataValue();
                        dataValue.StatusCode = StatusCodes.BadBoundNotFound;
                        dataValue.ServerTimestamp = m_timestamp;
                        dataValue.SourceTimestamp = m_timestamp;
                    }

                    SaveDataValue(dataValue);
                    return true;
                }
                else
                {
                    if (!m_timeFlowsBackward)
                    {
                        // Going forward, the MoveNext below would skip the value the enumerator
                        // points at; stepping back first makes that value the first one returned.
                        m_enumerator.MoveBack();
                    }
                    else
                    {
                        // check for value at start time.

                        dataValue = m_enumerator.GetValue();

                        // Reading backward, a value stamped exactly at the start time is returned
                        // first; otherwise the MoveBack below returns the value before the start.
                        if ((dataValue != null) && (dataValue.SourceTimestamp == m_timestamp))
                        {
                            SaveDataValue(dataValue);
                            return true;
                        }
                    }
                }
            }

            // move to the next value.

            dataValue = null;

            if (m_timeFlowsBackward)
            {
                if (m_enumerator.MoveBack())
                {
                    dataValue = m_enumerator.GetValue();
                }
            }
            else
            {
                if (m_enumerator.MoveNext())
                {
                    dataValue = m_enumerator.GetValue();
                }
            }

            // return an empty value at the end value.
            if (dataValue == null)
            {
                // The end is flagged so the next call returns false without moving the enumerator
                // again.
                m_done = true;

                if (m_returnBounds)
                {
                    dataValue = new DataValue();
                    dataValue.StatusCode = StatusCodes.BadBoundNotFound;
                    // The end marker carries the last returned timestamp, because no later value
                    // exists.
                    dataValue.ServerTimestamp = m_timestamp;
                    dataValue.SourceTimestamp = m_timestamp;

                    SaveDataValue(dataValue);
                    return true;
                }

                return false;
            }

            m_timestamp = dataValue.SourceTimestamp;

            if (m_timeFlowsBackward)
            {
                if ((m_endTime != DateTime.MinValue) && (m_timestamp <= m_endTime))
                {
                    m_done = true;

                    // With bounds on, the first value at or beyond the end time is returned as the
                    // end bound. Without bounds, it is left out.
                    if (m_returnBounds)
                    {
                        SaveDataValue(dataValue);
                        return true;
                    }

                    return false;
                }
            }
            else
            {
                if ((m_endTime != DateTime.MinValue) && (m_timestamp >= m_endTime))
                {
                    m_done = true;

                    if (m_returnBounds)
                    {
                        SaveDataValue(dataValue);
                        return true;
                    }

                    return false;
                }
            }

            SaveDataValue(dataValue);

            return true;
        }

        /// <summary>
        /// Move backward to the previous entry in the enumeration.
        /// </summary>
        /// <returns>Returns false if there are no more entries or the reverse of the move caused the
        /// reader to move out of bounds (specified by the start and end times).</returns>
        public bool Back()
        {
            if (m_done)
            {
                m_done = false;
                return false;
            }

            DataValue dataValue = null;

            if (m_timestamp != DateTime.MinValue)
            {
                if ((m_sizeLimited) && (m_count >= m_numValuesPerNode))
                {
                    return false;
                }

                if (m_timeFlowsBackward)
                {
                    if ((m_endTime != DateTime.MinValue) && (m_timestamp <= m_endTime))
                    {
                        return false;
                    }
                }
                else
                {
                    if ((m_endTime != DateTime.MinValue) && (m_timestamp >= m_endTime))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // initialize reader.

                m_timestamp = m_startTime;

                // return an empty value at the start of the range.

                if (m_returnBounds)
                {
                    dataValue = m_enumerator.GetValue();

                    if ((!m_timeFlowsBackward) && (dataValue != null) && (dataValue.SourceTimestamp > m_timestamp))
                    {
                        if (m_enumerator.MoveBack())
                        {
                            dataValue = m_enumerator.GetValue();
                        }
                    }

                    if (dataValue == null)
                    {
                        dataValue = new DataValue();
                        dataValue.StatusCode = StatusCodes.BadBoundNotFound;
                        dataValue.ServerTimestamp = m_timestamp;
                        dataValue.SourceTimestamp = m_timestamp;
                    }

                    SaveDataValue(dataValue);
                    return true;
                }
                else if (!m_timeFlowsBackward)
                {
                    // Going forward, the MoveNext below would skip the value the enumerator
                    // points at; stepping back first makes that value the first one returned.
                    m_enumerator.MoveBack();
                }
            }

            // move to the next value.

            dataValue = null;

            if (m_timeFlowsBackward)
            {
                if (m_enumerator.MoveBack())
                {
                    dataValue = m_enumerator.GetValue();
                }
            }
            else
            {
                if (m_enumerator.MoveNext())
                {
                    dataValue = m_enumerator.GetValue();
                }
            }

            // return an empty value at the end value.
            if (dataValue == null)
            {
                m_done = true;

                if (m_returnBounds)
                {
                    dataValue = new DataValue();
                    dataValue.StatusCode = StatusCodes.BadBoundNotFound;
                    dataValue.ServerTimestamp = m_timestamp;
                    dataValue.SourceTimestamp = m_timestamp;

                    SaveDataValue(dataValue);
                    return true;
                }

                return false;
            }

            m_timestamp = dataValue.SourceTimestamp;

            if (m_timeFlowsBackward)
            {
                if ((m_endTime != DateTime.MinValue) && (m_timestamp <= m_endTime))
                {
                    m_done = true;

                    if (m_returnBounds)
                    {
                        SaveDataValue(dataValue);
                        return true;
                    }

                    return false;
                }
            }
            else
            {
                if ((m_endTime != DateTime.MinValue) && (m_timestamp >= m_endTime))
                {
                    m_done = true;

                    if (m_returnBounds)
                    {
                        SaveDataValue(dataValue);
                        return true;
                    }

                    return false;
                }
            }

            // return the value

            SaveDataValue(dataValue);

            return true;
        }

        /// <summary>
        /// Jumps the reader to a specific time.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="treatUncertainAsBad">if set to <c>true</c> [treat uncertain as bad].</param>
        /// <param name="useSimpleBounds">if set to <c>true</c> [use simple bounds].</param>
        public void Move(DateTime timestamp, bool treatUncertainAsBad, bool useSimpleBounds)
        {
            // Reset places the enumerator at the first value at or after the time. The loop then
            // walks back to the newest value not later than it.
            m_enumerator.Reset(timestamp);

            DataValue dataValue = null;

            // Clearing the timestamp and count makes the next Next or Back start from the
            // beginning again, and restarts the size limit.
            m_timestamp = DateTime.MinValue;
            m_count = 0;

            // search for closest value.
            do
            {
                dataValue = m_enumerator.GetValue();

                // no more values.
                if (dataValue == null)
                {
                    break;
                }

                // skip values that are not considered part of the history.

                if (!useSimpleBounds)
                {
                    if (treatUncertainAsBad)
                    {
                        if (!dataValue.StatusCode.IsGood())
                        {
                            // In a do-while, continue still evaluates MoveBack, so a skipped value
                            // steps the search backward.
                            continue;
                        }
                    }
                    else
                    {
                        if (dataValue.StatusCode.IsBad())
                        {
                            continue;
                        }
                    }
                }

                // return the the first value that is before the requested timestamps.

                if (dataValue.SourceTimestamp <= timestamp)
                {
                    SaveDataValue(dataValue);
                    return;
                }

                // keep searching backward.
            }
            while (m_enumerator.MoveBack());

            // return an empty value.

            dataValue = new DataValue();
            // No usable value exists at or before the time. The marker takes m_timestamp, which is
            // MinValue here, not the requested time.
            dataValue.StatusCode = StatusCodes.BadBoundNotFound;
            dataValue.ServerTimestamp = m_timestamp;
            dataValue.SourceTimestamp = m_timestamp;
            SaveDataValue(dataValue);
        }

        /// <summary>
        /// Gets the value the reader is currently positioned on.
        /// </summary>
        /// <returns>The current DataValue.</returns>
        public DataValue GetValue()
        {
            return m_currentValue;
        }

        /// <summary>
        /// Gets the modification info the reader is currently positioned on.
        /// </summary>
        /// <returns>The current modification info.</returns>
        public ModificationInfo GetModificationInfo()
        {
            return m_modificationInfo;
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Saves the data value.
        /// </summary>
        /// <param name="dv">The data value.</param>
        private void SaveDataValue(DataValue dv)
        {
            // The cursor time always follows the last returned value, so end-time checks and end
            // markers compare against it.
            m_timestamp = dv.SourceTimestamp;
            m_currentValue = dv;
            // Bound markers and boundary values also raise the count, so they take up part of
            // NumValuesPerNode.
            m_count++;  // keep count for the size limit.

            // Modification info is read after the value is saved, while the enumerator still sits
            // on the row the value came from. Synthetic markers pick up whatever row the
            // enumerator is on.
            if (m_isReadModified)
            {
                // Get modificaton info after moving an enumerator.
                m_modificationInfo = m_enumerator.GetModificationInfo();
            }
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// An internal class that manages the state used for reading raw historical data.
    /// </summary>
    public class HistoryDataReadContinuationPoint : HistoryContinuationPoint
    {
        /// <summary>Whether <see cref="IndexRange"/> and <see cref="DataEncoding"/> should be applied.</summary>
        public bool ApplyIndexRangeAndEncoding;

        /// <summary>The variable's index range.</summary>
        public string IndexRange;

        /// <summary>The variable's data encoding.</summary>
        public QualifiedName DataEncoding;

        /// <summary>The history reader.</summary>
        public HistoryDataRawReader Reader;
    }

    /// <summary>
    /// An internal class that manages the state used for reading raw historical data raw.
    /// </summary>
    public class HistoryDataReadRawContinuationPoint : HistoryDataReadContinuationPoint
    {
        /// <summary>Whether the values include modification info.</summary>
        public bool IsReadModified;

        /// <summary>The number of values per node.</summary>
        public uint NumValuesPerNode;

        /// <summary>A saved data value.</summary>
        public DataValue SavedValue;
    }

    /// <summary>
    /// An internal class that manages the state used for reading raw historical data processed.
    /// </summary>
    public class HistoryDataReadProcessedContinuationPoint : HistoryDataReadContinuationPoint
    {
        /// <summary>The aggregate calculator.</summary>
        public IAggregateCalculator Calculator;
    }

    /// <summary>
    /// An internal class that manages the state used for reading raw historical data at time.
    /// </summary>
    public class HistoryDataReadAtTimeContinuationPoint : HistoryDataReadContinuationPoint
    {
        /// <summary>The requeset times.</summary>
        public IList<DateTime> ReqTimes;

        /// <summary>Whether is stepped.</summary>
        public bool Stepped;

        /// <summary>Whether we should use Simple Bounds.</summary>
        public bool UseSimpleBounds;
    }

    /// <summary>
    /// A history data source that uses one or more DataTables to store history data in memory.
    /// </summary>
    public class InMemoryHistoryDataSource : IHistoryDataSource
    {
        #region Private Fields

        private System.Data.DataSet m_dataset;
        private object m_lock = new object();

        #endregion

        #region public Methods

        /// <summary>
        /// Creates a new instance of <see cref="InMemoryHistoryDataSource" /> class.
        /// </summary>
        public InMemoryHistoryDataSource()
        {
            m_dataset = new System.Data.DataSet();
            // Table 0 is the only table. Column order is fixed (0 timestamp, 1 value, 2
            // modification info) because the enumerator reads by index.
            System.Data.DataTable dataTable = m_dataset.Tables.Add("Data");

            // add columns.
            dataTable.Columns.Add("Timestamp", typeof(System.DateTime));
            dataTable.Columns.Add("Value", typeof(DataValue));
            dataTable.Columns.Add("ModificationInfo", typeof(ModificationInfo));
        }

        /// <summary>
        /// Inserts the specified variant.
        /// </summary>
        /// <param name="value">The variant.</param>
        /// <param name="status">The Status Code.</param>
        /// <param name="timestamp">The Source Timestamp.</param>
        public void Insert(Variant value, StatusCode status, DateTime timestamp)
        {
            // Inserts are serialized with GetEnumerator on the same lock. An enumerator's own lock
            // does not cover inserts made while it is reading its view.
            lock (m_lock)
            {
                System.Data.DataTable dataTable = m_dataset.Tables[0];
                System.Data.DataRow dataRow = dataTable.NewRow();
                dataRow[0] = timestamp;
                dataRow[1] = new DataValue()
                {
                    WrappedValue = value,
                    StatusCode = status,
                    SourceTimestamp = timestamp,
                    ServerTimestamp = System.DateTime.UtcNow
                };

                // Inserted rows carry no modification info; GetModificationInfo returns null for
                // them.
                dataRow[2] = null;
                dataTable.Rows.Add(dataRow);
                // Rows are accepted at once, so a view filtered on CurrentRows shows them as
                // unchanged rows.
                m_dataset.AcceptChanges();
            }
        }

        /// <summary>
        /// Returns an enumerator that points to the DataValue at the specified time.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <returns>The enumerator.</returns>
        public IHistoryDataEnumerator GetEnumerator(RequestContext context, DateTime timestamp)
        {
            lock (m_lock)
            {
                // Each enumerator gets its own view sorted by Timestamp, so index order is time
                // order. It does not share a position with other enumerators, and each one locks
                // only its own state.
                return new Enumerator(new System.Data.DataView(m_dataset.Tables[0], null, "Timestamp", System.Data.DataViewRowState.CurrentRows), timestamp);
            }
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Class used to enumerate values stored in memory.
        /// </summary>
        private class Enumerator : IHistoryDataEnumerator
        {
            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="Enumerator"/> class.
            /// </summary>
            /// <param name="view">The view.</param>
            /// <param name="timestamp">The timestamp.</param>
            public Enumerator(System.Data.DataView view, DateTime timestamp)
            {
                if (view == null) throw new System.ArgumentNullException("view");

                m_view = view;

                // use a binary search to find the element.

                m_index = Search(timestamp);
            }

            #endregion

            #region IDataEnumerator Methods

            /// <summary>
            /// Advances the position of the enumerator to the next resource.
            /// </summary>
            /// <returns>
            /// False if there are no more resources in the enumeration.
            /// </returns>
            public bool MoveNext()
            {
                lock (m_lock)
                {
                    // check for invalid position.

                    if (m_index == int.MaxValue)
                    {
                        return false;
                    }

                    // move past the beginning.

                    if (m_index < 0)
                    {
                        m_index = 0;
                    }

                    // move to the next index.

                    else
                    {
                        m_index++;
                    }

                    // check if no more resources.

                    if (m_index >= m_view.Count)
                    {
                        m_index = int.MaxValue;
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Moves to the value before the current position.
            /// </summary>
            /// <returns>False if there are no more values in the enumeration.</returns>
            public bool MoveBack()
            {
                lock (m_lock)
                {
                    // move past the end.

                    if (m_index == int.MaxValue)
                    {
                        // From past the end, the decrement below lands on the last row (index
                        // Count - 1).
                        m_index = m_view.Count;
                    }

                    // check for invalid position.

                    if (m_index < 0)
                    {
                        return false;
                    }

                    m_index--;

                    // check if no more resources.

                    if (m_index >= m_view.Count)
                    {
                        m_index = int.MaxValue;
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Repositions the enumerator at the DataValue that comes after the value a specified time.
            /// </summary>
            public void Reset(DateTime timestamp)
            {
                lock (m_lock)
                {
                    m_index = Search(timestamp);
                }
            }

            /// <summary>
            /// Returns the value at the current position in the enumeration.
            /// </summary>
            /// <returns>Null if there no more values in the enumeration.</returns>
            /// <returns>The value.</returns>
            public DataValue GetValue()
            {
                lock (m_lock)
                {
                    // Out-of-range positions, including -1, Count and int.MaxValue, yield null.
                    // Null is the reader's signal that no value exists at that position.
                    if (m_index >= 0 && m_index < m_view.Count)
                    {
                        System.Data.DataRowView row = m_view[m_index];

                        if (!row.Row.IsNull(1))
                        {
                            return (DataValue)row[1];
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Returns the modification information for the current value.
            /// </summary>
            /// <returns>The modification information. Null if there is no modification information.</returns>
            public ModificationInfo GetModificationInfo()
            {
                lock (m_lock)
                {
                    if (m_index >= 0 && m_index < m_view.Count)
                    {
                        System.Data.DataRowView row = m_view[m_index];

                        if (!row.Row.IsNull(2))
                        {
                            return (ModificationInfo)row[2];
                        }
                    }
                }

                return null;
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Performs a binary search for the specified timestamp.
            /// </summary>
            /// <param name="timestamp">The timestamp.</param>
            /// <returns>The index.</returns>
            private int Search(DateTime timestamp)
            {
                // check if the table is empty.

                if (m_view.Count <= 0)
                {
                    // An empty view gives -1, a position before the start. GetValue returns null
                    // there, and MoveNext turns it into index 0.
                    return -1;
                }

                DateTime sourceTimestamp = timestamp;

                // perform a binary search to find the insertion point.

                int lowIndex = 0;
                int highIndex = m_view.Count;
                // Starts at the middle of the whole view; later probes use lowIndex + half the
                // span. With 10 rows the first probe is index 5.
                int midIndex = (highIndex - lowIndex) / 2;

                while (midIndex >= 0 && midIndex < m_view.Count)
                {
                    DateTime value = (DateTime)m_view[midIndex].Row[0];

                    if (value == sourceTimestamp)
                    {
                        // Equal timestamps are allowed, so on a match this walks left to the first
                        // row with that time; the enumerator then starts on the earliest
                        // duplicate.
                        while (midIndex > 0)
                        {
                            DateTime previous = (DateTime)m_view[midIndex - 1].Row[0];

                            if (previous != sourceTimestamp)
                            {
                                break;
                            }

                            midIndex--;
                        }

                        return midIndex;
                    }

                    if (value < sourceTimestamp) lowIndex = midIndex + 1;
                    // highIndex moves to mid - 1, not mid, so the range can close before an exact
                    // match is seen; the forward walk below corrects the final index.
                    if (value > sourceTimestamp) highIndex = midIndex - 1;

                    // insertion point is not found - return the previous element.

                    if (highIndex < lowIndex)
                    {
                        // No exact match: from the last probe, steps forward past every row older
                        // than the target. The result is the first row at or after the target, or
                        // Count when every row is older. With rows at 1, 3, 5 and target 4, it
                        // returns index 2 (time 5).
                        while (midIndex >= 0)
                        {
                            sourceTimestamp = (DateTime)m_view[midIndex].Row[0];

                            while (sourceTimestamp < timestamp)
                            {
                                if (++midIndex >= m_view.Count)
                                {
                                    break;
                                }

                                sourceTimestamp = (DateTime)m_view[midIndex].Row[0];
                            }

                            break;
                        }

                        return midIndex;
                    }

                    midIndex = lowIndex + ((highIndex - lowIndex) / 2);
                }

                // The probe ran one past the last row, so the target is later than every row.
                // Count is returned so that MoveBack maps it to the last row and GetValue returns
                // null there.
                if (midIndex == m_view.Count)
                {
                    return midIndex;
                }

                return -1;
            }

            #endregion

            #region Private Fields

            private System.Data.DataView m_view;
            private int m_index;
            private object m_lock = new object();

            #endregion
        }

        #endregion
    }

    /// <summary>
    /// The class stores the configuraion data.
    /// </summary>
    public class NodeAttributeConfiguration
    {
        #region public properties

        /// <summary>
        /// Gets or sets the Configuration Node.
        /// </summary>
        public Node Node { get; set; }

        /// <summary>
        /// Gets or sets the handle type.
        /// </summary>
        public uint HandleType { get; set; }

        /// <summary>
        /// Gets or sets the handle data.
        /// </summary>
        public object HandleData { get; set; }

        #endregion
    }
}
