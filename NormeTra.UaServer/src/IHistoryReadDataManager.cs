using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to support access to historical data values.
    /// </summary>
    public interface IHistoryReadDataManager
    {
        /// <summary>
        /// Begins a transaction that reads a set of historical values.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
        /// <param name="timestampsToReturn">The timestamps to return.</param>
        /// <param name="transactionType">The transaction type.</param>
		/// <param name="details">The details of the history read request.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginHistoryReadDataTransaction(
            RequestContext context,
            uint totalItemCountHint,
            TimestampsToReturn timestampsToReturn,
			TransactionType transactionType,
			HistoryReadDetails details,
            Delegate callback,
            object callbackData,
            out HistoryDataTransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishHistoryReadDataTransaction(HistoryDataTransactionHandle transaction);

        /// <summary>
        /// Begins a request to read all of the raw values between the start and end time.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="valueToRead">The value to read.</param>
        StatusCode BeginHistoryReadRaw(
            HistoryDataOperationHandle operationHandle,
            HistoryReadValueId valueToRead);

        /// <summary>
        /// Begins a request to read a processed value over an interval.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="valueToRead">The value to read.</param>
        StatusCode BeginHistoryReadProcessed(
            HistoryDataOperationHandle operationHandle,
            HistoryReadValueId valueToRead);

        /// <summary>
        /// Reads a set of values for a set of specified timestamps.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="valueToRead">The value to read.</param>
        StatusCode BeginHistoryReadAtTime(
            HistoryDataOperationHandle operationHandle,
            HistoryReadValueId valueToRead);     
    }
}
