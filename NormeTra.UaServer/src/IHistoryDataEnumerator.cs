using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides an mechanism to walk through the history of a variable.
    /// </summary>
    public interface IHistoryDataEnumerator
    {
        /// <summary>
        /// Advances to the next value.
        /// </summary>
        /// <returns>
        /// True if the operation succeed; false if the end of the history was reached.
        /// </returns>
        bool MoveNext();

        /// <summary>
        /// Moves back to the previous value.
        /// </summary>
        /// <returns>
        /// True if the operation succeed; false if the start of the history was reached.
        /// </returns>
        bool MoveBack();

        /// <summary>
        /// Moves to the specified time.
        /// </summary>
        /// <param name="timestamp">The start time.</param>
        void Reset(DateTime timestamp);

        /// <summary>
        /// Gets the current value.
        /// </summary>
        /// <returns>The current data value.</returns>
        DataValue GetValue();

        /// <summary>
        /// Gets the modification info for the current value.
        /// </summary>
        /// <returns>The current modification info.</returns>
        ModificationInfo GetModificationInfo();
    }
}
