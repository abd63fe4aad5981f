/*
 * Carries OPC UA history writes and deletes for this node manager, and also the read-at-time
 * continuation point, continuation point storage, the sampling manager's lifetime and browse and
 * view handles. A caller first gets a HistoryDataTransactionHandle from
 * BeginHistoryUpdateDataTransaction, then calls one Begin* method per operation. Each one checks
 * its arguments and the user's access, then asks a per-node virtual hook for an immediate result.
 * A non-null result is reported at once through the transaction callback. A null result queues the
 * operation handle and its details on the transaction. FinishHistoryUpdateDataTransaction then
 * passes the queued lists, by transaction type, to a batch virtual method, whose default reports
 * BadNotSupported for each operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{    
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Public Methods

        #region History Data

        #region HistoryReadAtTime Methods
        

        /// <summary>
        /// Creates a <see cref="HistoryDataReadAtTimeContinuationPoint"/>.
        /// <para>The returned <see cref="HistoryContinuationPoint"/> must not be added to the <see cref="RequestContext.Session"/>, yet.</para>
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="details">The details.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="indexRange">The index range.</param>
        /// <param name="dataEncoding">The data encoding.</param>
        /// <returns>Returns the <see cref="HistoryDataReadAtTimeContinuationPoint"/> if succesful, null if no raw continuation point could be created.</returns>
        protected virtual HistoryDataReadAtTimeContinuationPoint CreateHistoryContinuationPoint(RequestContext context, ReadAtTimeDetails details, HistoryDataHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            // startTime begins at DateTime.MaxValue and endTime at MinValue, so the first
            // requested time replaces both. For ReqTimes {10:05, 10:00, 10:10} the loop ends with
            // start 10:00 and end 10:10. If ReqTimes is empty the loop does nothing and startTime
            // stays later than endTime.
            DateTime startTime = DateTime.MaxValue;
            DateTime endTime = DateTime.MinValue;
            // The order of ReqTimes does not matter here, because only the earliest and the latest
            // value are kept.
            for (int i = 0; i < details.ReqTimes.Count; i++)
            {
                if (startTime > details.ReqTimes[i])
                {
                    startTime = details.ReqTimes[i];
                }
                if (endTime < details.ReqTimes[i])
                {
                    endTime = details.ReqTimes[i];
                }
            }
            // The at-time read is built on a raw read that spans from the earliest to the latest
            // requested time, so one reader covers every requested timestamp.
            ReadRawModifiedDetails rawDetails = new ReadRawModifiedDetails();
            rawDetails.StartTime = startTime;
            rawDetails.EndTime = endTime;
            // Bounds are requested so that values just outside the span are delivered as well; a
            // requested time at either edge then still has a neighbouring stored value on both
            // sides.
            rawDetails.ReturnBounds = true;
            // In OPC UA, a NumValuesPerNode of zero means no limit on the number of values, and
            // IsReadModified false selects raw values rather than modified ones.
            rawDetails.NumValuesPerNode = 0;
            rawDetails.IsReadModified = false;
            // This calls the raw-read overload of CreateHistoryContinuationPoint, and its reader
            // is reused below.
            HistoryDataReadRawContinuationPoint rawContinuationPoint = CreateHistoryContinuationPoint(context, rawDetails, nodeHandle, indexRange, dataEncoding);

            // When no raw continuation point can be created, no at-time point is created either,
            // and the caller gets null.
            if (rawContinuationPoint == null)
            {
                return null;
            }
            bool stepped = false;
            // The configuration starts from the server defaults; ReviseAggregateConfiguration may
            // adjust it for this node and reports through its out parameter whether the node is
            // stepped, which overwrites the initial false.
            AggregateConfiguration aggregateConfiguration = new AggregateConfiguration();
            aggregateConfiguration.UseServerCapabilitiesDefaults = true;
            ReviseAggregateConfiguration(context, nodeHandle, aggregateConfiguration, out stepped);

            HistoryDataReadAtTimeContinuationPoint hc = new HistoryDataReadAtTimeContinuationPoint();
            // Only the Reader is taken from the raw continuation point; the raw object itself is
            // not returned or stored.
            hc.Reader = rawContinuationPoint.Reader;
            // The flag is true when either an index range or a data encoding was requested. With
            // indexRange "" and a null encoding it is false, so later processing can skip that
            // step.
            hc.ApplyIndexRangeAndEncoding = !String.IsNullOrEmpty(indexRange) || !QualifiedName.IsNull(dataEncoding);
            hc.IndexRange = indexRange;
            hc.DataEncoding = dataEncoding;
            // This keeps a reference to the request's own list, in request order, so later steps
            // see exactly the times the client asked for.
            hc.ReqTimes = details.ReqTimes;
            hc.UseSimpleBounds = details.UseSimpleBounds;
            hc.Stepped = stepped;
            // As the summary says, this object is not yet in the session; SaveContinuationPoint is
            // what stores it and assigns its Id.
            return hc;
        }

        
        /// <summary>
        /// Reads the values in the history data base for the specified transaction.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/>.</param>
        /// <param name="transaction">The <see cref="HistoryDataTransactionHandle"/>.</param>
        /// <param name="details">The <see cref="ReadAtTimeDetails"/> for the transaction.</param>
        /// <param name="operationHandles">The operations that need to be read.</param>
        /// <param name="valuesToRead">The identifiers of the values that need to be read.</param>
        /// <param name="continuationPoints">The continuation points.</param>
        protected virtual void HistoryReadAtTime(
            RequestContext context,
            HistoryDataTransactionHandle transaction,
            ReadAtTimeDetails details,
            IList<HistoryDataOperationHandle> operationHandles,
            IList<HistoryReadValueId> valuesToRead,
            IList<HistoryContinuationPoint> continuationPoints)
        {
            // The default reports BadNotSupported for each operation through the transaction
            // callback. The loop count comes from operationHandles, but the handle reported is
            // taken from transaction.HistoryDataHandles at the same index, so the two lists are
            // expected to line up.
            for (int i = 0; i < operationHandles.Count; i++)
            {
                ((HistoryReadDataCompleteEventHandler)transaction.Callback)(transaction.HistoryDataHandles[i], transaction.CallbackData, new HistoryReadResult() { StatusCode = StatusCodes.BadNotSupported }, false);
            }
        }


        #endregion

        #region HistoryUpdate Methods
        /// <summary>
        /// Creates a new transaction to update the historical database.
        /// </summary>
        /// <param name="context">The RequestContext.</param>
        /// <param name="totalItemCountHint">The total number of operations in the transaction. This is zero if the total number of items is unknown.</param>
        /// <param name="transactionType">The type of the transaction.</param>
        /// <param name="callback">The method to invoke when the updates complete.</param>
        /// <param name="callbackData">The data to pass to the callback.</param>
        /// <param name="handle">The handle for the new transaction.</param>
        /// <returns>The status code</returns>
        /// <remarks>
        ///  <para>QueueUpdateData is called for each value to update before calling FinishHistoryUpdateDataTransaction.</para>
        /// </remarks>
        public StatusCode BeginHistoryUpdateDataTransaction(RequestContext context, uint totalItemCountHint, TransactionType transactionType, Delegate callback, object callbackData, out HistoryDataTransactionHandle handle)
        {
            // Every traced method here follows the same pattern: an entry line is written only
            // when IncludeProgramFlow is set, and the exit line sits in finally, so it is written
            // on early returns and on exceptions too.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryUpdateDataTransaction()"); 
            }
            try
            {
                // The handle carries the context, the transaction type, the callback and the
                // callback data. The Begin* methods read the context and callback from it, and
                // FinishHistoryUpdateDataTransaction uses the type to dispatch.
                handle = new HistoryDataTransactionHandle(context, transactionType, callback, callbackData);
                handle.ExpectedItemCount = totalItemCountHint;
                // Creating a transaction always succeeds, and the out handle is assigned before
                // this return.
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryUpdateDataTransaction()"); 
                }
            }
        }


        /// <summary>
        /// Finishes a transaction to update the data in the historical database.
        /// <para>Perform all updates in transaction.Operations and raise the event HistoricalDataUpdateCompleteEvent after each update
        /// to report the results of each individual operation.</para>
        /// </summary>
        public void FinishHistoryUpdateDataTransaction(HistoryDataTransactionHandle transaction)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.FinishHistoryUpdateDataTransaction()"); 
            }
            try
            {
                // With no queued operations, nothing is dispatched. Operations answered at once in
                // a Begin* method have already had their callback, so an empty transaction needs
                // no further work.
                if (transaction.HistoryDataHandles.Count > 0)
                {
                    // Each branch passes the transaction's handle list together with the details
                    // list of the matching type. Each Begin* method adds a handle and its details
                    // together, so index i of both lists refers to the same operation. Any other
                    // transaction type falls through without a call.
                    if (transaction.TransactionType == TransactionType.HistoryUpdateData)
                    {
                        // Writes and replaces go to the batch overload, which receives every
                        // operation whose per-node hook returned null.
                        HistoryUpdateData(
                            transaction.Context,
                            transaction,
                            transaction.HistoryDataHandles,
                            transaction.GetList<UpdateDataDetails>()
                            );
                    }
                    else if (transaction.TransactionType == TransactionType.HistoryUpdateStructured)
                    {
                        // Structured-data updates are dispatched the same way, with the
                        // UpdateStructureDataDetails queued by BeginHistoryUpdateStructureData.
                        HistoryUpdateStructureData(
                           transaction.Context,
                           transaction,
                           transaction.HistoryDataHandles,
                           transaction.GetList<UpdateStructureDataDetails>()
                           );
                    }
                    else if (transaction.TransactionType == TransactionType.HistoryDeleteRaw)
                    {
                        // Raw deletes receive the DeleteRawModifiedDetails queued by
                        // BeginHistoryDeleteRaw.
                        HistoryDeleteRaw(
                            transaction.Context,
                            transaction,
                            transaction.HistoryDataHandles,
                            transaction.GetList<DeleteRawModifiedDetails>()
                            );
                    }
                    else if (transaction.TransactionType == TransactionType.HistoryDeleteAtTime)
                    {
                        // At-time deletes receive the DeleteAtTimeDetails queued by
                        // BeginHistoryDeleteAtTime.
                        HistoryDeleteAtTime(
                            transaction.Context,
                            transaction,
                            transaction.HistoryDataHandles,
                            transaction.GetList<DeleteAtTimeDetails>()
                            );
                    }
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.FinishHistoryUpdateDataTransaction()"); 
                }
            }
        }

        /// <summary>
        /// Updates the historical data in the database.
        /// </summary>
        public StatusCode BeginHistoryUpdateData(
            HistoryDataOperationHandle operationHandle,
            UpdateDataDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryUpdateRaw(NodeId={0})", operationHandle.NodeId); 
            }

            try
            {
                // check parameters.
                if (operationHandle == null)
                {
                    // Invalid arguments are thrown as exceptions rather than returned as a status
                    // code, so the caller sees a programming error and not an operation result.
                    throw new ArgumentNullException("operationHandle");
                }

                if (details == null)
                {
                    throw new ArgumentNullException("details");
                }

                // Reference equality is used, so the handle must have been created for this exact
                // manager instance and not merely an equal one.
                if (!Object.ReferenceEquals(operationHandle.UpdateManager, this))
                {
                    throw new ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryUpdateDataManager", "operationHandle");
                }

                // The "as" cast means that a transaction of another handle type becomes null and
                // fails the same way as a transaction already marked Done.
                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                // check if the user has access
                if (operationHandle.NodeHandle.UserAccessManager != null)
                {
                    // Every PerformInsertReplace value other than Insert, such as Replace or
                    // Update, needs UpdateDataHistory; only Insert needs InsertDataHistory. A
                    // denied operation returns a status without invoking the callback and without
                    // being queued.
                    if (details.PerformInsertReplace != PerformUpdateType.Insert)
                    {
                        // replace needs write access and therefore update data history privileges
                        if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.UpdateDataHistory))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }
                    }
                    else
                    {
                        // insert needs write access and therefore insert data history privileges
                        if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.InsertDataHistory))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }
                    }
                }

                // The per-node hook decides between two paths: null defers the operation to the
                // batch call in FinishHistoryUpdateDataTransaction, and a non-null result ends it
                // now.
                HistoryUpdateResult result = HistoryUpdateData(transaction.Context, operationHandle.NodeHandle, details);

                if (result == null)
                {
                    // The handle and its details are added together to keep the two transaction
                    // lists aligned by index for the batch call.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add<UpdateDataDetails>(details);
                    return StatusCodes.Good;
                }

                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                // Good is returned even when the result passed to the callback holds a failure,
                // because the per-operation outcome has already gone through the callback.
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryUpdateRaw()"); 
                }
            }
        }

        /// <summary>
        /// Updates the historical data in the database.
        /// <para>If <see cref="HistoryUpdateData(RequestContext,HistoryDataHandle,UpdateDataDetails)"/> returns <c>null</c> then this method will be called to finish the request.</para>
        /// </summary>
        protected virtual HistoryUpdateResult HistoryUpdateData(RequestContext context, HistoryDataHandle nodeHandle, UpdateDataDetails details)
        {
            // Entry is traced at the Data level and exit at the ProgramFlow level, so the two
            // lines depend on different trace flags.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryUpdateRaw(NodeId={0})", nodeHandle.NodeId); 
            }
            try
            {
                // The default returns null, so every update that passes the access check is queued
                // and handled by the batch overload when the transaction finishes.
                return null;
            }
            catch(Exception e)
            {
                // An exception is turned into a HistoryUpdateResult that carries its status.
                // BeginHistoryUpdateData then reports that result through the callback instead of
                // queuing the operation.
                return new HistoryUpdateResult() { StatusCode = new StatusCode(e) };
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= HistoryUpdateRaw.HistoryUpdateData()"); 
                }
            }
        }

        /// <summary>
        /// Performs updates to historical data.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/>.</param>
        /// <param name="transaction">The <see cref="HistoryDataTransactionHandle"/>.</param>
        /// <param name="operationHandles">The operations that need to be read.</param>
        /// <param name="details">The details from the request.</param>
        protected virtual void HistoryUpdateData(RequestContext context, HistoryDataTransactionHandle transaction, IList<HistoryDataOperationHandle> operationHandles, IList<UpdateDataDetails> details)
        {
            // The default batch step reports BadNotSupported for each queued update. Together with
            // the null default of the per-node hook, this means that with no overrides every data
            // update ends here.
            for (int i = 0; i < operationHandles.Count; i++)
            {
                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(transaction.HistoryDataHandles[i], transaction.CallbackData, new HistoryUpdateResult() { StatusCode = StatusCodes.BadNotSupported }, false);
            }
        }

        /// <summary>
        /// Updates the historical data in the database.
        /// </summary>
        public StatusCode BeginHistoryUpdateStructureData(
            HistoryDataOperationHandle operationHandle,
            UpdateStructureDataDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryUpdateStructureData(NodeId={0})", operationHandle.NodeId); 
            }

            try
            {
                // check parameters.
                if (operationHandle == null)
                {
                    // The same argument checks as for data updates apply: null arguments and
                    // handles from another manager throw.
                    throw new ArgumentNullException("operationHandle");
                }

                if (details == null)
                {
                    throw new ArgumentNullException("details");
                }

                if (!ReferenceEquals(operationHandle.UpdateManager, this))
                {
                    throw new ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryUpdateDataManager", "operationHandle");
                }

                // A missing transaction, one of another type, or one already marked Done is
                // rejected with the same exception.
                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                // check if the user has access
                if (operationHandle.NodeHandle.UserAccessManager != null && operationHandle.NodeHandle.UserAccessManager != null)
                {
                    // Structured-data updates use the same rule: Insert needs InsertDataHistory,
                    // and every other update type needs UpdateDataHistory.
                    if (details.PerformInsertReplace != PerformUpdateType.Insert)
                    {
                        // replace needs write access and therefore update data history privileges
                        if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.UpdateDataHistory))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }
                    }
                    else
                    {
                        // insert needs write access and therefore insert data history privileges
                        if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.InsertDataHistory))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }
                    }
                }

                // This hook follows the same convention as the data-update hook: null queues the
                // operation for the batch call, and a result completes it through the callback.
                HistoryUpdateResult result = HistoryUpdateStructureData(transaction.Context, operationHandle.NodeHandle, details);

                if (result == null)
                {
                    // The handle and the UpdateStructureDataDetails are queued together, so the
                    // batch overload sees them at the same index.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add<UpdateStructureDataDetails>(details);
                    return StatusCodes.Good;
                }

                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                // The method reports Good for both paths; the outcome of an operation that ended
                // at once went through the callback.
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryUpdateStructureData()");  
                }
            }
        }

        /// <summary>
        /// Updates the historical data in the database.
        /// <para>If <see cref="HistoryUpdateStructureData(RequestContext,HistoryDataHandle,UpdateStructureDataDetails)"/> returns <c>null</c> then this method will be called to finish the request.</para>
        /// </summary>
        protected virtual HistoryUpdateResult HistoryUpdateStructureData(RequestContext context, HistoryDataHandle nodeHandle, UpdateStructureDataDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryUpdateStructureData(NodeId={0})", nodeHandle.NodeId); 
            }
            try
            {
                // The default defers every structured update to the batch overload.
                return null;
            }
            catch(Exception e)
            {
                // An exception becomes an immediate result that BeginHistoryUpdateStructureData
                // reports through the callback.
                return new HistoryUpdateResult() { StatusCode = new StatusCode(e) };
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= HistoryUpdateRaw.HistoryUpdateStructureData");  
                }
            }
        }

        /// <summary>
        /// Performs updates to historical data.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/>.</param>
        /// <param name="transaction">The <see cref="HistoryDataTransactionHandle"/>.</param>
        /// <param name="operationHandles">The operations that need to be read.</param>
        /// <param name="details">The details from the request.</param>
        protected virtual void HistoryUpdateStructureData(RequestContext context, HistoryDataTransactionHandle transaction, IList<HistoryDataOperationHandle> operationHandles, IList<UpdateStructureDataDetails> details)
        {
            // With no override, each queued structured update is answered with BadNotSupported.
            for (int i = 0; i < operationHandles.Count; i++)
            {
                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(transaction.HistoryDataHandles[i], transaction.CallbackData, new HistoryUpdateResult() { StatusCode = StatusCodes.BadNotSupported }, false);
            }
        }

        /// <summary>
        /// Deletes historical data in the database.
        /// </summary>
        public StatusCode BeginHistoryDeleteRaw(HistoryDataOperationHandle operationHandle, DeleteRawModifiedDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryDeleteRaw(NodeId={0})", operationHandle.NodeId); 
            }

            try
            {
                // check parameters.
                if (operationHandle == null)
                {
                    // Argument and ownership checks match the other Begin* methods.
                    throw new ArgumentNullException("operationHandle");
                }

                if (details == null)
                {
                    throw new ArgumentNullException("details");
                }

                if (!ReferenceEquals(operationHandle.UpdateManager, this))
                {
                    throw new ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryUpdateDataManager", "operationHandle");
                }

                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                //check if the user has access
                if (operationHandle.NodeHandle.UserAccessManager != null)
                {
                    if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.DeleteDataHistory))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                // A null result queues the raw delete for the batch call, and a non-null result
                // completes it now.
                HistoryUpdateResult result = HistoryDeleteRaw(transaction.Context, operationHandle.NodeHandle, details);

                if (result == null)
                {
                    // The handle and details are queued as a pair, which keeps the lists aligned
                    // for HistoryDeleteRaw's batch overload.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add<DeleteRawModifiedDetails>(details);
                    return StatusCodes.Good;
                }

                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                // Good here means the operation was handled, either queued or already reported
                // through the callback.
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryDeleteRaw()"); 
                }
            }
        }

        /// <summary>
        /// Deletes historical data in the database.
        /// <para>If <see cref="HistoryDeleteRaw(RequestContext,HistoryDataHandle,DeleteRawModifiedDetails)"/> returns <c>null</c> then this method will be called to finish the request.</para>
        /// </summary>
        protected virtual HistoryUpdateResult HistoryDeleteRaw(RequestContext context, HistoryDataHandle nodeHandle, DeleteRawModifiedDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryDeleteRaw(NodeId={0})", nodeHandle.NodeId); 
            }
            try
            {
                // The default defers every raw delete to the batch overload.
                return null;
            }
            catch(Exception e)
            {
                // An exception becomes a result that is reported at once through the callback
                // instead of being queued.
                return new HistoryUpdateResult() { StatusCode = new StatusCode(e) };
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.HistoryDeleteRaw()"); 
                }
            }
        }

        /// <summary>
        /// Performs deletes to historical data.
        /// <para>To delete raw data use  <c>details.NodeId</c> and <c>details.DeleteRawModifiedData()</c>.</para>
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/>.</param>
        /// <param name="transaction">The <see cref="HistoryDataTransactionHandle"/>.</param>
        /// <param name="operationHandles">The operations that need to be read.</param>
        /// <param name="details">The details from the request.</param>
        protected virtual void HistoryDeleteRaw(RequestContext context, HistoryDataTransactionHandle transaction, IList<HistoryDataOperationHandle> operationHandles, IList<DeleteRawModifiedDetails> details)
        {
            // With no override, each queued raw delete is answered with BadNotSupported.
            for (int i = 0; i < operationHandles.Count; i++)
            {
                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(transaction.HistoryDataHandles[i], transaction.CallbackData, new HistoryUpdateResult() { StatusCode = StatusCodes.BadNotSupported }, false);
            }
        }
        
        /// <summary>
        /// Deletes historical data in the database.
        /// </summary>
        public StatusCode BeginHistoryDeleteAtTime(HistoryDataOperationHandle operationHandle, DeleteAtTimeDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryDeleteAtTime(NodeId={0})", operationHandle.NodeId); 
            }

            try
            {
                // check parameters.
                if (operationHandle == null)
                {
                    // Argument and ownership checks match the other Begin* methods.
                    throw new ArgumentNullException("operationHandle");
                }

                if (details == null)
                {
                    throw new ArgumentNullException("details");
                }

                if (!ReferenceEquals(operationHandle.UpdateManager, this))
                {
                    throw new ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryUpdateDataManager", "operationHandle");
                }

                // The transaction must be a HistoryDataTransactionHandle that is not yet Done.
                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                // check if the user has access
                if (operationHandle.NodeHandle.UserAccessManager != null)
                {
                    // At-time deletes need the same DeleteDataHistory right as raw deletes.
                    if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.DeleteDataHistory))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                // The hook's result decides between an immediate callback and queuing for the
                // batch call.
                HistoryUpdateResult result = HistoryDeleteAtTime(transaction.Context, operationHandle.NodeHandle, details);

                if (result == null)
                {
                    // The handle and DeleteAtTimeDetails are queued as a pair for
                    // HistoryDeleteAtTime's batch overload.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add<DeleteAtTimeDetails>(details);
                    return StatusCodes.Good;
                }

                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                // Good is returned on both paths, as in the other Begin* methods.
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryDeleteAtTime()"); 
                }
            }
        }

        /// <summary>
        /// Deletes historical data in the database.
        /// <para>If <see cref="HistoryDeleteAtTime(RequestContext,HistoryDataHandle,DeleteAtTimeDetails)"/> returns <c>null</c> then this method will be called to finish the request.</para>
        /// </summary>
        protected virtual HistoryUpdateResult HistoryDeleteAtTime(RequestContext context, HistoryDataHandle nodeHandle, DeleteAtTimeDetails details)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryDeleteAtTime(NodeId={0})", nodeHandle.NodeId); 
            }
            try
            {
                // The default defers every at-time delete to the batch overload.
                return null;
            }
            catch(Exception e)
            {
                // An exception becomes a result that is reported at once through the callback.
                return new HistoryUpdateResult() { StatusCode = new StatusCode(e) };
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.HistoryDeleteAtTime()"); 
                }
            }
        }

        /// <summary>
        /// Performs deletes to historical data.
        /// <para>To delete raw data use  <c>details.NodeId</c> and <c>details.DeleteRawModifiedData()</c>.</para>
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/>.</param>
        /// <param name="transaction">The <see cref="HistoryDataTransactionHandle"/>.</param>
        /// <param name="operationHandles">The operations that need to be read.</param>
        /// <param name="details">The details from the request.</param>
        protected virtual void HistoryDeleteAtTime(RequestContext context, HistoryDataTransactionHandle transaction, IList<HistoryDataOperationHandle> operationHandles, IList<DeleteAtTimeDetails> details)
        {
            // With no override, each queued at-time delete is answered with BadNotSupported.
            for (int i = 0; i < operationHandles.Count; i++)
            {
                ((HistoryUpdateDataCompleteEventHandler)transaction.Callback)(transaction.HistoryDataHandles[i], transaction.CallbackData, new HistoryUpdateResult() { StatusCode = StatusCodes.BadNotSupported }, false);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Converts the continuation point bytes to a continuation point object.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/> of the request.</param>
        /// <param name="continuationPoint">The bytes of the continuation point.</param>
        /// <returns></returns>
        private HistoryContinuationPoint LoadContinuationPoint(RequestContext context, byte[] continuationPoint)
        {
            // Without a session there is nowhere to keep continuation points, so null is returned
            // and nothing is restored.
            if (context.Session == null)
            {
                return null;
            }

            // The client's bytes are passed to the session as given, and whatever the session
            // restores is returned.
            return context.Session.RestoreHistoryContinuationPoint(continuationPoint);
        }

        /// <summary>
        /// Converts the continuation point object to the continuation bytes.
        /// </summary>
        /// <param name="context">The <see cref="RequestContext"/> of the request.</param>
        /// <param name="continuationPoint">The bytes of the continuation point.</param>
        /// <returns></returns>
        private byte[] SaveContinuationPoint(RequestContext context, HistoryContinuationPoint continuationPoint)
        {
            // Without a session nothing is stored, the point's Id is left unchanged, and null is
            // returned instead of a token.
            if (context.Session == null)
            {
                return null;
            }

            // A fresh Guid is assigned on each save, so saving the same object twice gives it a
            // new Id and a new token.
            continuationPoint.Id = Guid.NewGuid();
            context.Session.SaveHistoryContinuationPoint(continuationPoint);
            // The 16 bytes of the Guid are the token returned to the client, and
            // LoadContinuationPoint later passes them back to the session.
            return continuationPoint.Id.ToByteArray();
        }

        #endregion region

        #endregion
        
        #region MetaDataManager Functions
        /// <summary>
        /// Called when the server starts.
        /// </summary>
        public virtual void Startup()
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.Startup()"); 
            }
            try
            {
                // The manager is created only when missing, so a repeated Startup keeps the
                // existing sampling manager.
                if (m_samplingManager == null)
                    m_samplingManager = new DataSamplingManager(m_server);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.Startup()");
                }
            }
        }

        /// <summary>
        /// Called when the session manager shuts down.
        /// </summary>
        public virtual void Shutdown()
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.Shutdown()"); 
            }
            try
            {
                // The manager is disposed and then cleared, so a later Startup, SessionActivated
                // or SessionClosed creates a new one.
                if (m_samplingManager != null)
                {
                    m_samplingManager.Dispose();
                    m_samplingManager = null;
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.Shutdown()"); 
                }
            }
        }

        /// <summary>
        /// Called when a new session is opened.
        /// </summary>
        public virtual void SessionOpened(Session session)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.SessionOpened()"); 
            }
            // The empty body leaves session opening to overrides; the base only traces.
            try
            {
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.SessionOpened()"); 
                }
            }
        }

        /// <summary>
        /// Called when a session is activated.
        /// </summary>
        public virtual void SessionActivated(Session session)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.SessionActivated()"); 
            }
            try
            {
                // The sampling manager is created here if needed, so activation works even when
                // Startup has not run or after Shutdown.
                if (m_samplingManager == null)
                    m_samplingManager = new DataSamplingManager(m_server);
                m_samplingManager.SessionActivated(session);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.SessionActivated()"); 
                }
            }
        }

        /// <summary>
        /// Called when a session is closed.
        /// </summary>
        public virtual void SessionClosed(Session session)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
            { 
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.SessionClosed()"); 
            }
            try
            {
                // A session close also creates the sampling manager when it is missing before
                // forwarding, so after Shutdown this recreates one.
                if (m_samplingManager == null)
                    m_samplingManager = new DataSamplingManager(m_server);
                m_samplingManager.SessionClosed(session);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) 
                { 
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.SessionClosed()"); 
                }
            }
        }
        #endregion

        #region ISessionManager Members

        /// <summary>
        /// Gets the handle used to browse a node.
        /// </summary>
        public virtual StatusCode GetBrowseHandle(RequestContext context, ViewHandle view, NodeId nodeId, out BrowseHandle handle)
        {            
            // A null context throws before anything else, while other failures below are returned
            // as status codes.
            if (context == null) throw new ArgumentNullException("context");

            // The out handle is cleared first, so every early return leaves it null.
            handle = null;

            // The node id is checked for validity before taking the lock, so malformed ids never
            // touch the node table.
            if (IsNodeIdInvalid(nodeId))
            {
                return StatusCodes.BadNodeIdInvalid;
            }

            Node node = null;

            // Only the lookup in m_nodes is done under m_lock; the node found is used after the
            // lock is released.
            lock (m_lock)
            {
                if (!m_nodes.TryGetValue(nodeId, out node))
                {
                    return StatusCodes.BadNodeIdUnknown;
                }
            }

            // The handle is built outside the lock and refers to this manager twice. It stores the
            // node itself in UserData and the node's own UserData in NodeData.
            handle = new BrowseHandle(this, this, node.NodeId);
            handle.Type = BrowseHandleType.Node;
            handle.UserData = node;
            handle.NodeData = node.UserData;

            return StatusCodes.Good;
        }

        /// <summary>
        /// Gets the view handle.
        /// </summary>
        public StatusCode GetViewHandle(RequestContext context, ViewDescription view, out ViewHandle handle)
        {
            // The handle stays null even when Good is returned, so callers must accept a null
            // ViewHandle for the default view.
            handle = null;

            // The context argument is not used; the result depends only on whether a view was
            // given.
            if (view == null)
            {
                // ignore null views
                return StatusCodes.Good;
            }

            // all other views are not supported.
            return StatusCodes.BadViewIdUnknown;
        }
        #endregion

        #endregion
    }
}
