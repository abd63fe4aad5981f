using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to support access to data values.
    /// </summary>
    public interface IIOManager
    {
        /// <summary>
        /// Begins a transaction that reads or writes a set of values.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
        /// <param name="maxAge">Don't allow cached values to be returned with an older timestamp.</param>
        /// <param name="timestampsToReturn">The timestamps to return for any reads.</param>
		/// <param name="transactionType">The transaction type.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginDataTransaction(
            RequestContext context,
            uint totalItemCountHint,
            double maxAge,
            TimestampsToReturn timestampsToReturn,
			TransactionType transactionType,
            Delegate callback,
            object callbackData,
            out TransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishDataTransaction(TransactionHandle transaction);

        /// <summary>
        /// Begins a read of one of the attributes belonging to a node.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The read settings.</param>
        StatusCode BeginRead(
            NodeAttributeOperationHandle operationHandle,
            ReadValueId settings);
        
        /// <summary>
        /// Begins a write of one of the attributes belonging to a node.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The write settings.</param>
        StatusCode BeginWrite(
            NodeAttributeOperationHandle operationHandle,
            WriteValue settings);
   
        /// <summary>
        /// Begins monitoring all of the attributes of an operational node.
        /// </summary>
        /// <param name="operationHandle">The context data.</param>
        /// <param name="monitoredItemId">Only used when called by an Method Manager Monitored Item. Specifies the id of the item being created.</param>
        /// <param name="settings">The monitoring settings including attributes of interest and the sampling rate.</param>
        /// <param name="callback">The callback to report notifications.</param>
        StatusCode BeginStartDataMonitoring(
            NodeAttributeOperationHandle operationHandle,
            uint monitoredItemId,
            MonitoredItemCreateRequest settings,
            DataChangeEventHandler callback);

        /// <summary>
        /// Begins an operation to change the monitoring settings.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The updated monitoring parameters.</param>
        StatusCode BeginModifyDataMonitoring(
            MonitoredItemOperationHandle operationHandle,
            MonitoredItemModifyRequest settings);

        /// <summary>
        /// Called when the monitored item is deleted.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        StatusCode BeginStopDataMonitoring(
            MonitoredItemOperationHandle operationHandle);
       
        /// <summary>
        /// Starts or stops monitoring all of the attributes of a node.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="monitoringMode">The new monitoring mode.</param>
        /// <param name="parameters">The monitoring parameters.</param>
        StatusCode BeginSetDataMonitoringMode(
            MonitoredItemOperationHandle operationHandle,
            MonitoringMode monitoringMode,
            MonitoringParameters parameters);
    }
}
