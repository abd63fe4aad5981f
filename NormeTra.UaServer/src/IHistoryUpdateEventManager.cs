using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to support modifications to event history.
    /// </summary>
    public interface IHistoryUpdateEventManager
    {
        /// <summary>
        /// Begins a transaction that updates a set of historical events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
        /// <param name="transactionType">The transaction type.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginHistoryUpdateEventTransaction(
            RequestContext context,
            uint totalItemCountHint,
            TransactionType transactionType,
            Delegate callback,
            object callbackData,
            out HistoryEventTransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishHistoryUpdateEventTransaction(HistoryEventTransactionHandle transaction);

        /// <summary>
        /// Begins a request to Insert/Replace/Update events.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The settings.</param>
        StatusCode BeginHistoryUpdateEvent(
            HistoryEventOperationHandle operationHandle,
            UpdateEventDetails settings);

        /// <summary>
        /// Begins a request to delete a specific events.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The settings.</param>
        StatusCode BeginHistoryDeleteEvent(
            HistoryEventOperationHandle operationHandle,
            DeleteEventDetails settings);
    }
}
