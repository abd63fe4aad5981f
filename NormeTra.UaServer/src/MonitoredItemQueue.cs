using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The queue of the data changes of a monitored item with a queue size above one.
    /// </summary>
    /// <remarks>
    /// When the queue is full, discardOldest drops the oldest value and marks the next oldest with
    /// the overflow bit; otherwise the newest queued value is replaced by the new one, which gets
    /// the overflow bit. A value that comes less than half a sampling interval after the newest
    /// queued value replaces it: both fall on the same sample.
    /// </remarks>
    public class MonitoredItemQueue
    {
        #region Public Methods
        public MonitoredItemQueue()
        {
            m_values = new LinkedList<DataValue>();
            m_queueSize = 1;
        }

        /// <summary>
        /// The number of values waiting to be published.
        /// </summary>
        public int ItemsInQueue
        {
            get { return m_values.Count; }
        }

        /// <summary>
        /// Sets the size of the queue and the discard policy; values beyond a smaller size are
        /// dropped by the policy. An empty queue starts with the value given (if any).
        /// </summary>
        public void SetQueueSize(uint queueSize, bool discardOldest, DataValue lastValue)
        {
            m_queueSize = Math.Max(queueSize, 1u);
            m_discardOldest = discardOldest;

            while (m_values.Count > m_queueSize)
            {
                if (m_discardOldest)
                {
                    m_values.RemoveFirst();
                    m_values.First.Value = SetOverflow(m_values.First.Value);
                }
                else
                {
                    m_values.RemoveLast();
                    m_values.Last.Value = SetOverflow(m_values.Last.Value);
                }
            }

            if (m_values.Count == 0 && lastValue != null)
            {
                m_values.AddLast(lastValue);
            }
        }

        /// <summary>
        /// Sets the sampling interval of the item (0 reports every change).
        /// </summary>
        public void SetSamplingInterval(double samplingInterval)
        {
            m_samplingInterval = samplingInterval;
        }

        /// <summary>
        /// Queues a value.
        /// </summary>
        public void QueueValue(DataValue value)
        {
            if (value == null)
            {
                return;
            }

            double sinceNewest = (m_values.Count > 0) ? (GetTime(value) - GetTime(m_values.Last.Value)).TotalMilliseconds : -1;

            if (m_samplingInterval > 0 && sinceNewest >= 0 && sinceNewest < m_samplingInterval / 2)
            {
                m_values.Last.Value = value;
                return;
            }

            if (m_values.Count < m_queueSize)
            {
                m_values.AddLast(value);
                return;
            }

            if (m_discardOldest)
            {
                m_values.RemoveFirst();
                m_values.AddLast(value);

                if (m_values.Count > 1)
                {
                    m_values.First.Value = SetOverflow(m_values.First.Value);
                }

                return;
            }

            m_values.Last.Value = SetOverflow(value);
        }

        /// <summary>
        /// Takes the oldest value out of the queue.
        /// </summary>
        /// <returns>False if the queue is empty.</returns>
        public bool Publish(out DataValue value)
        {
            if (m_values.Count == 0)
            {
                value = null;
                return false;
            }

            value = m_values.First.Value;
            m_values.RemoveFirst();
            return true;
        }
        #endregion

        #region Private Methods
        private static DateTime GetTime(DataValue value)
        {
            return (value.ServerTimestamp != DateTime.MinValue) ? value.ServerTimestamp : value.SourceTimestamp;
        }

        /// <summary>
        /// Returns a copy of the value with the overflow bit (InfoType DataValue, Overflow) set.
        /// </summary>
        private static DataValue SetOverflow(DataValue value)
        {
            return new DataValue(value.WrappedValue)
            {
                StatusCode = new StatusCode(value.StatusCode.Code | InfoTypeDataValue | OverflowBit),
                SourceTimestamp = value.SourceTimestamp,
                SourcePicoseconds = value.SourcePicoseconds,
                ServerTimestamp = value.ServerTimestamp,
                ServerPicoseconds = value.ServerPicoseconds
            };
        }
        #endregion

        #region Private Fields
        private const uint InfoTypeDataValue = 0x00000400;
        private const uint OverflowBit = 0x00000080;

        private readonly LinkedList<DataValue> m_values;
        private uint m_queueSize;
        private bool m_discardOldest;
        private double m_samplingInterval;
        #endregion
    }
}
