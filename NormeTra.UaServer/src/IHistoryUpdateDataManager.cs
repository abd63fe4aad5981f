using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to support modifications to data history.
    /// </summary>
    public interface IHistoryUpdateDataManager
    {
        /// <summary>
        /// Begins a transaction that updates a set of historical values.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
        /// <param name="transactionType">The transaction type.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginHistoryUpdateDataTransaction(
            RequestContext context,
            uint totalItemCountHint,
            TransactionType transactionType,
            Delegate callback,
            object callbackData,
            out HistoryDataTransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishHistoryUpdateDataTransaction(HistoryDataTransactionHandle transaction);

        /// <summary>
        /// Begins a request to Insert/Replace values.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="details">The details.</param>
        StatusCode BeginHistoryUpdateData(
            HistoryDataOperationHandle operationHandle,
            UpdateDataDetails details);

        /// <summary>
        /// Begins a request to Insert/Replace structure values.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="details">The details.</param>
        StatusCode BeginHistoryUpdateStructureData(
            HistoryDataOperationHandle operationHandle,
            UpdateStructureDataDetails details);

        /// <summary>
        /// Begins a request to delete data for a time range.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="details">The details.</param>
        StatusCode BeginHistoryDeleteRaw(
            HistoryDataOperationHandle operationHandle,
            DeleteRawModifiedDetails details);

        /// <summary>
        /// Begins a request to delete data for specific timestamps.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="details">The details.</param>
        StatusCode BeginHistoryDeleteAtTime(
            HistoryDataOperationHandle operationHandle,
            DeleteAtTimeDetails details);
    }
}
