using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides an interface for an object the provides access to the internal history for a variable.
    /// </summary>
    public interface IHistoryDataSource
    {
        /// <summary>
        /// Gets the enumerator for the specified timestamp.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="timestamp">The starting timestamp.</param>
        IHistoryDataEnumerator GetEnumerator(RequestContext context, DateTime timestamp);
    }
}
