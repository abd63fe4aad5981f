using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to support access to historical events.
    /// </summary>
    public interface IHistoryReadEventManager
    {
        /// <summary>
        /// Begins a transaction that reads a set of historical events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
		/// <param name="transactionType">The transaction type.</param>
		/// <param name="details">The details of the history read request.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginHistoryReadEventTransaction(
            RequestContext context,
            uint totalItemCountHint,
			TransactionType transactionType,
			ReadEventDetails details,
            Delegate callback,
            object callbackData,
            out HistoryEventTransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishHistoryReadEventTransaction(HistoryEventTransactionHandle transaction);

        /// <summary>
        /// Begins a request to read the events to read for a notifier.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="notifierToRead">The details for the event history read.</param>
        StatusCode BeginHistoryReadEvent(
            HistoryEventOperationHandle operationHandle,
            HistoryReadValueId notifierToRead);
    }
}
