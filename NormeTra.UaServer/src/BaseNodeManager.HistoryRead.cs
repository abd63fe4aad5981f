/*
 * Serves history reads of raw, modified, processed and at-time data for a node manager. Each Begin
 * method checks one operation against its transaction, checks ReadDataHistory access, restores any
 * continuation point from the client's bytes, and calls a virtual per-node read. A non-null result
 * completes at once through the transaction callback. A null result queues the operation on the
 * transaction, and a later FinishHistoryReadDataTransaction call passes the queued operations to a
 * virtual batch method. Per-node reads keep their cursor in continuation point objects that hold a
 * reader, and they page values against the session's per-read limit; processed reads send the raw
 * reader's values through an aggregate calculator built for each node.
 */
namespace NormeTra.UaServer
{
    public partial class BaseNodeManager
    {
        #region IHistoryReadDataManager Members
        /// <summary>
        /// Finishes the history read data transaction.
        /// </summary>
        /// <param name="transaction"></param>
        public void FinishHistoryReadDataTransaction(HistoryDataTransactionHandle transaction)
        {
            // The trace level is tested before the message is formatted, so the text is built only
            // when program-flow tracing is on. The finally block writes the matching exit line on
            // every path, including each early return.
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.FinishHistoryReadDataTransaction()");
            }
            try
            {
				// HistoryDataHandles grows only when a Begin call's per-node read returned null.
				// An empty list therefore means every operation in the transaction already
				// completed synchronously, and nothing is dispatched.
				if (transaction.HistoryDataHandles.Count > 0)
				{
					// The Begin methods append to the handle, value-to-read and continuation point
					// lists together, so index i in all three lists describes the same operation.
					// The cast of Details matches because each Begin method accepted only a
					// transaction of this type.
					if (transaction.TransactionType == TransactionType.HistoryReadRaw)
					{
						HistoryReadRaw(
							transaction.Context,
							transaction,
							(NormeTra.UaBase.ReadRawModifiedDetails)transaction.Details,
							transaction.HistoryDataHandles,
							transaction.GetList<NormeTra.UaBase.HistoryReadValueId>(),
							transaction.GetList<HistoryContinuationPoint>());
						// Returning here skips the remaining type checks. A transaction whose type
						// is not one of these three falls through and nothing is dispatched.
						return;
					}
					if (transaction.TransactionType == TransactionType.HistoryReadProcessed)
					{
						HistoryReadProcessed(
							transaction.Context,
							transaction,
							(NormeTra.UaBase.ReadProcessedDetails)transaction.Details,
							transaction.HistoryDataHandles,
							transaction.GetList<NormeTra.UaBase.HistoryReadValueId>(),
							transaction.GetList<HistoryContinuationPoint>());
						return;
					}
					if (transaction.TransactionType == TransactionType.HistoryReadAtTime)
					{
						HistoryReadAtTime(
							transaction.Context,
							transaction,
							(NormeTra.UaBase.ReadAtTimeDetails)transaction.Details,
							transaction.HistoryDataHandles,
							transaction.GetList<NormeTra.UaBase.HistoryReadValueId>(),
							transaction.GetList<HistoryContinuationPoint>());
						return;
					}
				}
			}
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.FinishHistoryReadDataTransaction()");
                }
            }
        }
        #endregion

        #region BeginHistoryReadRaw Override
        /// <summary>
        /// Called when beginning to HistoryRead raw data.
        /// </summary>
        /// <param name="operationHandle"></param>
        /// <param name="valueToRead"></param>
        public NormeTra.UaBase.StatusCode BeginHistoryReadRaw(
            HistoryDataOperationHandle operationHandle,
            NormeTra.UaBase.HistoryReadValueId valueToRead)
        {
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryReadData(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                // Malformed arguments throw rather than return a status, so they reach the caller
                // as an exception instead of as a per-operation result.
                if (operationHandle == null) throw new System.ArgumentNullException("operationHandle");
                if (valueToRead == null) throw new System.ArgumentNullException("parameters");

                // The handle records which manager it was routed to. A handle that belongs to
                // another manager is rejected, so this manager never reads nodes that were routed
                // elsewhere.
                if (operationHandle.ReadManager != this)
                {
                    throw new System.ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryReadDataManager", "operationHandle");
                }

                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;

                // A finished transaction, or one opened for a different read kind, cannot take
                // this operation. Requiring HistoryReadRaw here is what makes the later cast of
                // Details to ReadRawModifiedDetails match.
                if (transaction == null || transaction.Done || transaction.TransactionType != TransactionType.HistoryReadRaw)
                {
                    throw new System.ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                // Access is enforced only when the node handle has a user access manager; with
                // none, the read goes ahead. A denial is returned as this operation's status and
                // the callback is not invoked.
                if (operationHandle.NodeHandle.UserAccessManager != null && !operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.ReadDataHistory))
                {
                    return NormeTra.UaBase.StatusCodes.BadUserAccessDenied;
                }

                HistoryContinuationPoint continuationPoint = null;

                // A null byte string marks a first request. Otherwise the bytes refer to state
                // saved by an earlier page of this read, and a null from LoadContinuationPoint
                // means that state could not be restored.
                if (!NormeTra.UaBase.ByteString.IsNull(valueToRead.ContinuationPoint))
                {
                    continuationPoint = LoadContinuationPoint(transaction.Context, valueToRead.ContinuationPoint);

                    if (continuationPoint == null)
                    {
                        return NormeTra.UaBase.StatusCodes.BadContinuationPointInvalid;
                    }
                }

                // invoke virtual read function.
                NormeTra.UaBase.HistoryReadResult result = HistoryReadRaw(
                    transaction.Context,
                    transaction.Details as NormeTra.UaBase.ReadRawModifiedDetails,
                    operationHandle.NodeHandle,
                    valueToRead.IndexRange,
                    valueToRead.DataEncoding,
                    ref continuationPoint);

                // A null result signals deferred completion. The operation, its request and
                // whatever continuation point the per-node read left in the ref variable are
                // stored on the transaction. FinishHistoryReadDataTransaction later passes them,
                // in matching order, to the batch HistoryReadRaw.
                if (result == null)
                {
                    // asynchronous completion.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add(valueToRead);
                    transaction.Add(continuationPoint);
                    // Good here means only that the operation was accepted; its real status
                    // arrives later through the callback.
                    return NormeTra.UaBase.StatusCodes.Good;
                }

                // save continuation point.
                if (continuationPoint != null)
                {
                    // A non-null continuation point after the read means the per-node read stopped
                    // before the end of the data. SaveContinuationPoint turns the object into the
                    // bytes returned to the client, and a later request passes those bytes back to
                    // LoadContinuationPoint.
                    result.ContinuationPoint = SaveContinuationPoint(transaction.Context, continuationPoint);
                }

                // complete operation immediately.
                ((NormeTra.UaServer.HistoryReadDataCompleteEventHandler)transaction.Callback)(
                    operationHandle,
                    transaction.CallbackData,
                    result,
                    false);
                // The callback has already received the result, including any bad status from the
                // read, so this return value only reports that the operation was accepted. Every
                // callback invocation in this file passes false as the last argument.
                return NormeTra.UaBase.StatusCodes.Good;
            }
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryReadData()");
                }
            }
        }
        #endregion

        #region HistoryReadRaw Implementation
        /// <summary>
        /// Reads historical raw data for a single node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="details">The details.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="indexRange">The index range.</param>
        /// <param name="dataEncoding">The data encoding.</param>
        /// <param name="continuationPoint">The continuation point.</param>
        protected virtual NormeTra.UaBase.HistoryReadResult HistoryReadRaw(
            RequestContext context,
            NormeTra.UaBase.ReadRawModifiedDetails details,
            HistoryDataHandle nodeHandle,
            string indexRange,
            NormeTra.UaBase.QualifiedName dataEncoding,
            ref HistoryContinuationPoint continuationPoint)
        {
            // Entry is traced at the Data level, while the exit in the finally block is traced at
            // the ProgramFlow level.
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeData)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryDataReadRaw(NodeId={0})", nodeHandle.NodeId);
            }

            try
            {
                // history is the object returned to the client. modifiedHistory refers to the same
                // object only for modified reads, so ModificationInfos can be filled alongside
                // DataValues; for plain reads it stays null.
                NormeTra.UaBase.HistoryData history = null;
                NormeTra.UaBase.HistoryModifiedData modifiedHistory = null;

                // initialize result.
                NormeTra.UaBase.HistoryReadResult result = new NormeTra.UaBase.HistoryReadResult();

                // check for continuation point.
                HistoryDataReadRawContinuationPoint readRawContinuationPoint = null;

                // A restored continuation point must be the raw kind. A processed or at-time
                // continuation point passed here gives BadContinuationPointInvalid without
                // touching any reader.
                if (continuationPoint != null)
                {
                    readRawContinuationPoint = continuationPoint as HistoryDataReadRawContinuationPoint;

                    if (readRawContinuationPoint == null)
                    {
                        return new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadContinuationPointInvalid };
                    }

                    // clear to ensure a new continuation point is returned.
                    continuationPoint = null;
                }

                // create new continuation point.
                else
                {
                    // The base CreateHistoryContinuationPoint returns null. Unless a derived class
                    // overrides it, every raw read ends with BadHistoryOperationUnsupported.
                    readRawContinuationPoint = CreateHistoryContinuationPoint(context, details, nodeHandle, indexRange, dataEncoding);

                    if (readRawContinuationPoint == null)
                    {
                        return new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadHistoryOperationUnsupported };
                    }

                    // IsReadModified is copied only when the cursor is created. Later pages read
                    // it from the continuation point, so the choice between plain and modified
                    // history stays the same for the whole read.
                    readRawContinuationPoint.IsReadModified = details.IsReadModified;
                }

                // initialize history data object.
                if (readRawContinuationPoint.IsReadModified)
                {
                    history = modifiedHistory = new NormeTra.UaBase.HistoryModifiedData();
                }
                else
                {
                    history = new NormeTra.UaBase.HistoryData();
                }

                NormeTra.UaBase.DataValue value = null;

                // start with a saved value.
                if (readRawContinuationPoint.SavedValue != null)
                {
                    // SavedValue is the value the previous page read but had no room for. Adding
                    // it first keeps it from being lost between pages. Its index range and
                    // encoding were already applied when it was read, so it is added unchanged.
                    history.DataValues.Add(readRawContinuationPoint.SavedValue);

                    // fetch modified data if required.
                    if (modifiedHistory != null)
                    {
                        // The reader has not moved since that value was read, because the previous
                        // page stopped right after reading it. Its current modification info
                        // therefore still belongs to the saved value.
                        NormeTra.UaBase.ModificationInfo modificationInfo = readRawContinuationPoint.Reader.GetModificationInfo();
                        modifiedHistory.ModificationInfos.Add(modificationInfo);
                    }

                    // Clearing SavedValue keeps the same value from being added again on a later
                    // page.
                    readRawContinuationPoint.SavedValue = null;
                }

                // The reader is the cursor held by the continuation point. It moves forward one
                // value per pass, and the loop stops when the reader is exhausted, when it returns
                // a null value, or when a page limit is reached.
                while (readRawContinuationPoint.Reader.Next())
                {
                    // fetch value.
                    value = readRawContinuationPoint.Reader.GetValue();

                    if (value == null)
                    {
                        break;
                    }

                    // apply index range and encoding.
                    if (value.StatusCode.IsGood() && readRawContinuationPoint.ApplyIndexRangeAndEncoding)
                    {
                        // Only values with a good status are transformed, and only when the
                        // continuation point asks for it. Other values are added as the reader
                        // returned them.
                        value = ApplyIndexRangeAndEncoding(value, readRawContinuationPoint.IndexRange, readRawContinuationPoint.DataEncoding);
                    }

                    // must check if we have exceeded the max value count.
                    if ((readRawContinuationPoint.NumValuesPerNode != 0 && history.DataValues.Count >= readRawContinuationPoint.NumValuesPerNode) ||
                        history.DataValues.Count >= Server.SessionManager.SessionLimits.MaxHistoryDataValuesPerRead)
                    {
                        // save leftover value for next batch.
                        readRawContinuationPoint.SavedValue = value;
                        // Returning the cursor through the ref parameter tells the caller more
                        // data remains. The count is checked before the value is added, so a page
                        // never goes over the limit. Example with NumValuesPerNode 3: a, b and c
                        // are added; d is read when the count is already 3, so it is saved; the
                        // next page starts with d and can take two more. A NumValuesPerNode of 0
                        // leaves only the session's MaxHistoryDataValuesPerRead limit.
                        continuationPoint = readRawContinuationPoint;
                        break;
                    }

                    // add value.
                    history.DataValues.Add(value);

                    // fetch modified data if required.
                    if (modifiedHistory != null)
                    {
                        // Modification info is fetched right after each value is added, so
                        // DataValues and ModificationInfos stay aligned index by index.
                        NormeTra.UaBase.ModificationInfo modificationInfo = readRawContinuationPoint.Reader.GetModificationInfo();

                        modifiedHistory.ModificationInfos.Add(modificationInfo);
                    }
                }

                // return bad if no data values found.
                if (history.DataValues.Count == 0)
                {
                    // An empty page is marked BadNoData, but the empty history object is still
                    // attached below, so the client still receives a decodable payload.
                    result.StatusCode = NormeTra.UaBase.StatusCodes.BadNoData;
                }

                // encode history data as an extension object.
                result.HistoryData = new NormeTra.UaBase.ExtensionObject(history);

                // return result.
                return result;
            }
            catch (System.Exception e)
            {
                // Any exception from the reader, the encoding step or continuation point creation
                // becomes this operation's status instead of reaching the Begin method. The caller
                // then completes the operation with that status.
                return new NormeTra.UaBase.HistoryReadResult() { StatusCode = new NormeTra.UaBase.StatusCode(e) };
            }
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.HistoryDataReadRaw()");
                }
            }
        }
        #endregion

        #region CreateHistoryContinuationPoint Virtual Methods
        /// <summary>
        /// Creates the history continuation point. Must be overridden by derived classes.
        /// </summary>
        protected virtual NormeTra.UaServer.HistoryDataReadRawContinuationPoint CreateHistoryContinuationPoint(
            RequestContext context,
            NormeTra.UaBase.ReadRawModifiedDetails details,
            HistoryDataHandle nodeHandle,
            string indexRange,
            NormeTra.UaBase.QualifiedName dataEncoding)
        {
            // must be overriden by derived classes
            return null;
        }

        #endregion

        /// <summary>
        /// Processes a batch of read raw data requests.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="transaction">The transaction.</param>
        /// <param name="details">The details.</param>
        /// <param name="operationHandles">The operation handles.</param>
        /// <param name="valuesToRead">The values to read.</param>
        /// <param name="continuationPoints">The continuation points.</param>
        protected virtual void HistoryReadRaw(
            RequestContext context,
            HistoryDataTransactionHandle transaction,
            NormeTra.UaBase.ReadRawModifiedDetails details,
            System.Collections.Generic.IList<HistoryDataOperationHandle> operationHandles,
            System.Collections.Generic.IList<NormeTra.UaBase.HistoryReadValueId> valuesToRead,
            System.Collections.Generic.IList<HistoryContinuationPoint> continuationPoints)
        {
            // The loop bound comes from operationHandles, but the loop indexes
            // transaction.HistoryDataHandles. FinishHistoryReadDataTransaction passes that same
            // list as operationHandles, so the two agree. Each deferred operation is completed
            // with BadInternalError, and continuationPoints is not used here.
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                // must be over-ridden if read processing can occur asynchronously.
                // NOTE: This action can be deferred (i.e: return null), but it MUST call the callback from another thread to prevent re-entrancy problems.
                ((NormeTra.UaServer.HistoryReadDataCompleteEventHandler)transaction.Callback)(
                    transaction.HistoryDataHandles[ii],
                    transaction.CallbackData,
                    new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadInternalError },
                    false);
            }
        }

        #region BeginHistoryReadProcessed Override
        /// <summary>
        /// Called when beginning to HistoryRead processed data.
        /// </summary>
        /// <param name="operationHandle"></param>
        /// <param name="valueToRead"></param>
        public NormeTra.UaBase.StatusCode BeginHistoryReadProcessed(
            HistoryDataOperationHandle operationHandle,
            NormeTra.UaBase.HistoryReadValueId valueToRead)
        {
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryReadData(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                if (operationHandle == null) throw new System.ArgumentNullException("operationHandle");
                if (valueToRead == null) throw new System.ArgumentNullException("parameters");

                if (operationHandle.ReadManager != this)
                {
                    throw new System.ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryReadDataManager", "operationHandle");
                }

                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;

                // Only a HistoryReadProcessed transaction is accepted. This is what makes the
                // ReadProcessedDetails cast below return a non-null object.
                if (transaction == null || transaction.Done || transaction.TransactionType != TransactionType.HistoryReadProcessed)
                {
                    throw new System.ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                HistoryContinuationPoint continuationPoint = null;

                // Here the continuation point is restored before the access check, so a point that
                // cannot be restored is reported before access is considered.
                if (!NormeTra.UaBase.ByteString.IsNull(valueToRead.ContinuationPoint))
                {
                    continuationPoint = LoadContinuationPoint(transaction.Context, valueToRead.ContinuationPoint);

                    if (continuationPoint == null)
                    {
                        return NormeTra.UaBase.StatusCodes.BadContinuationPointInvalid;
                    }
                }

                if (operationHandle.NodeHandle.UserAccessManager != null && !operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.ReadDataHistory))
                {
                    return NormeTra.UaBase.StatusCodes.BadUserAccessDenied;
                }

                // AggregateType holds one aggregate per operation. operationHandle.Index picks
                // this operation's entry, so the list must have an entry at every index the
                // handles use.
                NormeTra.UaBase.ReadProcessedDetails details = transaction.Details as NormeTra.UaBase.ReadProcessedDetails;

                // invoke virtual read function.
                NormeTra.UaBase.HistoryReadResult result = HistoryReadProcessed(
                    transaction.Context,
                    transaction.Details as NormeTra.UaBase.ReadProcessedDetails,
                    operationHandle.NodeHandle,
                    details.AggregateType[operationHandle.Index],
                    valueToRead.IndexRange,
                    valueToRead.DataEncoding,
                    ref continuationPoint);

                // Deferred completion works as in the raw case: the operation and its state are
                // queued on the transaction for the batch HistoryReadProcessed.
                if (result == null)
                {
                    // asynchronous completion.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add(valueToRead);
                    transaction.Add(continuationPoint);
                    return NormeTra.UaBase.StatusCodes.Good;
                }

                // save continuation point.
                if (continuationPoint != null)
                {
                    // The cursor, together with its calculator, is saved so the client can
                    // continue paging processed values.
                    result.ContinuationPoint = SaveContinuationPoint(transaction.Context, continuationPoint);
                }

                // complete operation immediately.
                ((NormeTra.UaServer.HistoryReadDataCompleteEventHandler)transaction.Callback)(
                    operationHandle,
                    transaction.CallbackData,
                    result,
                    false);
                return NormeTra.UaBase.StatusCodes.Good;
            }
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryReadData()");
                }
            }
        }
        #endregion

        #region HistoryReadProcessed Implementation
        /// <summary>
        /// Reads the processed data.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="details">The details.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="aggregateId">The aggregate id.</param>
        /// <param name="indexRange">The index range.</param>
        /// <param name="dataEncoding">The data encoding.</param>
        /// <param name="continuationPoint">The continuation point.</param>
        protected virtual NormeTra.UaBase.HistoryReadResult HistoryReadProcessed(
            RequestContext context,
            NormeTra.UaBase.ReadProcessedDetails details,
            HistoryDataHandle nodeHandle,
            NormeTra.UaBase.NodeId aggregateId,
            string indexRange,
            NormeTra.UaBase.QualifiedName dataEncoding,
            ref HistoryContinuationPoint continuationPoint)
        {
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeData)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryDataReadProcessed(NodeId={0})", nodeHandle.NodeId);
            }

            try
            {
                // initialize result.
                NormeTra.UaBase.HistoryReadResult result = new NormeTra.UaBase.HistoryReadResult();

                // check for continuation point.
                HistoryDataReadProcessedContinuationPoint processedContinuationPoint = null;

                // Only a processed continuation point can resume this read. Its Calculator keeps
                // whatever raw values were queued and any processed values not yet fetched when
                // the previous page filled.
                if (continuationPoint != null)
                {
                    processedContinuationPoint = continuationPoint as HistoryDataReadProcessedContinuationPoint;

                    if (processedContinuationPoint == null)
                    {
                        return new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadContinuationPointInvalid };
                    }

                    // clear to ensure a new continuation point is returned.
                    continuationPoint = null;
                }

                // create new continuation point.
                else
                {
                    // A new cursor combines a raw reader with an aggregate calculator. If no raw
                    // reader can be created, the read is reported as unsupported.
                    processedContinuationPoint = CreateHistoryContinuationPoint(context, details, nodeHandle, indexRange, dataEncoding, aggregateId);

                    if (processedContinuationPoint == null)
                    {
                        return new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadHistoryOperationUnsupported };
                    }
                }

                // initialize history data object.
                NormeTra.UaBase.HistoryData history = new NormeTra.UaBase.HistoryData();

                NormeTra.UaBase.DataValue value1 = null;
                NormeTra.UaBase.DataValue value2 = null;

                // Each raw value is queued into the calculator. Then every processed value the
                // calculator has ready is drained with GetProcessedValue(false) until that call
                // returns null.
                while (processedContinuationPoint.Reader.Next())
                {
                    // fetch value.
                    value1 = processedContinuationPoint.Reader.GetValue();

                    if (value1 == null)
                    {
                        break;
                    }

                    // pass value to the calculator.
                    processedContinuationPoint.Calculator.QueueRawValue(value1);

                    // fetch the first processed value.
                    value2 = processedContinuationPoint.Calculator.GetProcessedValue(false);

                    // add all values to the result.
                    while (value2 != null)
                    {
                        // apply index range and encoding.
                        if (value2.StatusCode.IsGood() && processedContinuationPoint.ApplyIndexRangeAndEncoding)
                        {
                            // As in the raw read, only values with a good status get the index
                            // range and encoding, and only when the cursor asks for it.
                            value2 = ApplyIndexRangeAndEncoding(value2, processedContinuationPoint.IndexRange, processedContinuationPoint.DataEncoding);
                        }

                        // add value.
                        history.DataValues.Add(value2);

                        // Unlike the raw read, the limit is checked after the value is added, so a
                        // full page holds exactly MaxHistoryDataValuesPerRead values. The cursor
                        // goes back with its calculator, and values not yet fetched from the
                        // calculator stay there for the next page.
                        if (history.DataValues.Count >= Server.SessionManager.SessionLimits.MaxHistoryDataValuesPerRead)
                        {
                            continuationPoint = processedContinuationPoint;
                            break;
                        }

                        // fetch next value.
                        value2 = processedContinuationPoint.Calculator.GetProcessedValue(false);
                    }

                    // The inner break leaves only the drain loop. This check also stops reading
                    // raw values once the page is full, so the reader is not advanced past what
                    // the calculator has seen.
                    if (continuationPoint != null)
                    {
                        break;
                    }
                }

                // complete the aggregate calculation.
                value2 = (continuationPoint == null) ? processedContinuationPoint.Calculator.GetProcessedValue(true) : null;

                // The final drain with GetProcessedValue(true) runs only when the raw loop ended
                // without filling a page. If a page filled earlier, value2 was set to null and
                // this loop is skipped.
                while (value2 != null)
                {
                    // apply index range and encoding.
                    if (value2.StatusCode.IsGood() && processedContinuationPoint.ApplyIndexRangeAndEncoding)
                    {
                        value2 = ApplyIndexRangeAndEncoding(value2, processedContinuationPoint.IndexRange, processedContinuationPoint.DataEncoding);
                    }

                    // add value.
                    history.DataValues.Add(value2);

                    // If the page fills during the final drain, the cursor is returned so a later
                    // call can continue fetching from the same calculator. Unlike the raw read, an
                    // empty processed result keeps the result's default status.
                    if (history.DataValues.Count >= Server.SessionManager.SessionLimits.MaxHistoryDataValuesPerRead)
                    {
                        continuationPoint = processedContinuationPoint;
                        break;
                    }

                    // fetch next value.
                    value2 = processedContinuationPoint.Calculator.GetProcessedValue(true);
                }

                // encode history data as an extension object.
                result.HistoryData = new NormeTra.UaBase.ExtensionObject(history);

                // return result.
                return result;
            }
            catch (System.Exception e)
            {
                // Exceptions become this operation's status, as in the raw read.
                return new NormeTra.UaBase.HistoryReadResult() { StatusCode = new NormeTra.UaBase.StatusCode(e) };
            }
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.HistoryDataReadProcessed()");
                }
            }
        }
        #endregion

        #region CreateHistoryContinuationPoint Virtual Methods
        /// <summary>
        /// Creates the history continuation point. Must be overridden by derived classes.
        /// </summary>
        protected virtual NormeTra.UaServer.HistoryDataReadProcessedContinuationPoint CreateHistoryContinuationPoint(
            RequestContext context,
            NormeTra.UaBase.ReadProcessedDetails details,
            HistoryDataHandle nodeHandle,
            string indexRange,
            NormeTra.UaBase.QualifiedName dataEncoding,
            NormeTra.UaBase.NodeId aggregateId)
        {
            // The raw reader for a processed read covers the same start and end times, without
            // bounds, a count limit or modification info. Paging and aggregation are done by the
            // processed loop and its calculator, not by the reader.
            NormeTra.UaBase.ReadRawModifiedDetails readDetails = new NormeTra.UaBase.ReadRawModifiedDetails();

            readDetails.StartTime = details.StartTime;
            readDetails.EndTime = details.EndTime;
            readDetails.ReturnBounds = false;
            readDetails.NumValuesPerNode = 0;
            readDetails.IsReadModified = false;

            // This calls the virtual raw overload, so a derived class that supplies raw readers
            // also gets processed reads through this default.
            HistoryDataReadRawContinuationPoint rawContinuationPoint = CreateHistoryContinuationPoint(context,
                readDetails,
                nodeHandle,
                indexRange,
                dataEncoding);

            // With no raw reader there is nothing to aggregate; the null becomes
            // BadHistoryOperationUnsupported in the caller.
            if (rawContinuationPoint == null)
            {
                return null;
            }

            // must apply aggregate calculation to raw data.
            HistoryDataReadProcessedContinuationPoint processedContinuationPoint = new HistoryDataReadProcessedContinuationPoint();

            processedContinuationPoint.Reader = rawContinuationPoint.Reader;
            // The flag is set when either an index range or an encoding is requested. For example,
            // indexRange "1:2" with a null encoding gives true, and an empty range with a null
            // encoding gives false, which skips ApplyIndexRangeAndEncoding for every value.
            processedContinuationPoint.ApplyIndexRangeAndEncoding = !string.IsNullOrEmpty(indexRange) || !NormeTra.UaBase.QualifiedName.IsNull(dataEncoding);
            processedContinuationPoint.IndexRange = indexRange;
            // Details are shared by every operation in the transaction, so the aggregate
            // configuration is cloned before ReviseAggregateConfiguration changes it for this
            // node. Changing the original would carry one node's defaults and stepped override
            // into the next operation. The calculator then gets the aggregate, the time range,
            // ProcessingInterval, stepped and the revised copy.
            processedContinuationPoint.DataEncoding = dataEncoding;

            // read stepped attribute from the server.
            bool stepped = false;

            // create a copy of the aggregate configuration.
            NormeTra.UaBase.AggregateConfiguration configurationToUse = (NormeTra.UaBase.AggregateConfiguration)details.AggregateConfiguration.Clone();

            // apply default configuration and attribute overrides.
            ReviseAggregateConfiguration(context, nodeHandle, configurationToUse, out stepped);

            // create a raw processor.
            processedContinuationPoint.Calculator = Server.AggregateManager.CreateCalculator(
                aggregateId,
                details.StartTime,
                details.EndTime,
                details.ProcessingInterval,
                stepped,
                configurationToUse);

            // return the continuation point.
            return processedContinuationPoint;
        }
        #endregion

        #region ReviseAggregateConfiguration Virtual Methods
        /// <summary>
        /// Applies the default configuration and the attribute overrides specific to this node.
        /// </summary>
        /// <param name="nodeHandle"></param>
        /// <param name="configurationToUse"></param>
        /// <param name="stepped"></param>
        protected virtual void ReviseAggregateConfiguration(RequestContext context, HistoryDataHandle nodeHandle, NormeTra.UaBase.AggregateConfiguration configurationToUse, out bool stepped)
        {
            // ReadValue<bool> disambugates whether the call returns the value of the Stepped property or the Stepped attribute of the variable.
            // In this case it is the Stepped property.
            stepped = Server.InternalClient.ReadValue<bool>(context, nodeHandle.NodeId, new NormeTra.UaBase.QualifiedName[] { (NormeTra.UaBase.QualifiedName)"HA Configuration", (NormeTra.UaBase.QualifiedName)"Stepped" }, true);

            // When the request asks for server defaults, PercentDataBad, PercentDataGood,
            // TreatUncertainAsBad and UseSlopedExtrapolation are replaced with the node's default
            // configuration from the aggregate manager. Other fields keep the request's values.
            if (configurationToUse.UseServerCapabilitiesDefaults)
            {
                NormeTra.UaBase.AggregateConfiguration defaultConfiguration = Server.AggregateManager.GetDefaultConfiguration(nodeHandle.NodeId);

                configurationToUse.PercentDataBad = defaultConfiguration.PercentDataBad;
                configurationToUse.PercentDataGood = defaultConfiguration.PercentDataGood;
                configurationToUse.TreatUncertainAsBad = defaultConfiguration.TreatUncertainAsBad;
                configurationToUse.UseSlopedExtrapolation = defaultConfiguration.UseSlopedExtrapolation;
            }

            // The flag is cleared afterwards, so the calculator always receives an explicit
            // configuration whichever branch ran.
            configurationToUse.UseServerCapabilitiesDefaults = false;

            // A Stepped value of true overrides both the request and the defaults, turning sloped
            // extrapolation off. For example, a request with UseSlopedExtrapolation true on a
            // stepped node ends up with false.
            if (stepped)
            {
                configurationToUse.UseSlopedExtrapolation = false;
            }
        }

        /// <summary>
        /// Processes a batch of read processed data requests.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="transaction"></param>
        /// <param name="details"></param>
        /// <param name="operationHandles"></param>
        /// <param name="valueToRead"></param>
        /// <param name="continuationPoints"></param>
        protected virtual void HistoryReadProcessed(
            RequestContext context,
            HistoryDataTransactionHandle transaction,
            NormeTra.UaBase.ReadProcessedDetails details,
            System.Collections.Generic.IList<HistoryDataOperationHandle> operationHandles,
            System.Collections.Generic.IList<NormeTra.UaBase.HistoryReadValueId> valueToRead,
            System.Collections.Generic.IList<HistoryContinuationPoint> continuationPoints)
        {
            // The same default as the raw batch handler: every queued operation, found through
            // transaction.HistoryDataHandles, is completed with BadInternalError.
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                // must be over-ridden if read processing can occur asynchronously.
                // NOTE: This action can be deferred (i.e: return null), but it MUST call the callback from another thread to prevent re-entrancy problems.
                ((NormeTra.UaServer.HistoryReadDataCompleteEventHandler)transaction.Callback)(
                    transaction.HistoryDataHandles[ii],
                    transaction.CallbackData,
                    new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadInternalError },
                    false);
            }
        }
        #endregion

        #region BeginHistoryReadAtTime Override
        /// <summary>
        /// Called when beginning to HistoryRead at time data.
        /// </summary>
        /// <param name="operationHandle"></param>
        /// <param name="valueToRead"></param>
        public NormeTra.UaBase.StatusCode BeginHistoryReadAtTime(
            HistoryDataOperationHandle operationHandle,
            NormeTra.UaBase.HistoryReadValueId valueToRead)
        {
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryReadData(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                if (operationHandle == null) throw new System.ArgumentNullException("operationHandle");
                // The null check reports the argument as valueToRead.
                if (valueToRead == null) throw new System.ArgumentNullException("valueToRead");

                if (operationHandle.ReadManager != this)
                {
                    throw new System.ArgumentException("HistoryDataOperationHandle passed to wrong IHistoryReadDataManager", "operationHandle");
                }

                HistoryDataTransactionHandle transaction = operationHandle.Transaction as HistoryDataTransactionHandle;

                // Only a HistoryReadAtTime transaction is accepted. The direct cast of Details
                // further down depends on this.
                if (transaction == null || transaction.Done || transaction.TransactionType != TransactionType.HistoryReadAtTime)
                {
                    throw new System.ArgumentException("Transaction for HistoryDataOperationHandle is not valid.", "operationHandle");
                }

                HistoryContinuationPoint continuationPoint = null;

                if (!NormeTra.UaBase.ByteString.IsNull(valueToRead.ContinuationPoint))
                {
                    // As in the processed read, the continuation point is restored before the
                    // access check.
                    continuationPoint = LoadContinuationPoint(transaction.Context, valueToRead.ContinuationPoint);

                    if (continuationPoint == null)
                    {
                        return NormeTra.UaBase.StatusCodes.BadContinuationPointInvalid;
                    }
                }

                // Access is checked only when the node handle has a user access manager, and a
                // denial returns a status without invoking the callback.
                if (operationHandle.NodeHandle.UserAccessManager != null && !operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.ReadDataHistory))
                {
                    return NormeTra.UaBase.StatusCodes.BadUserAccessDenied;
                }

                // invoke virtual read function.
                NormeTra.UaBase.HistoryReadResult result = HistoryReadAtTime(
                    transaction.Context,
                    (NormeTra.UaBase.ReadAtTimeDetails)transaction.Details,
                    operationHandle.NodeHandle,
                    valueToRead.IndexRange,
                    valueToRead.DataEncoding,
                    ref continuationPoint);

                // A null result queues the operation for the batch HistoryReadAtTime that
                // FinishHistoryReadDataTransaction calls.
                if (result == null)
                {
                    // asynchronous completion.
                    transaction.HistoryDataHandles.Add(operationHandle);
                    transaction.Add(valueToRead);
                    transaction.Add(continuationPoint);
                    return NormeTra.UaBase.StatusCodes.Good;
                }

                // save continuation point.
                if (continuationPoint != null)
                {
                    result.ContinuationPoint = SaveContinuationPoint(transaction.Context, continuationPoint);
                }

                // complete operation immediately.
                ((NormeTra.UaServer.HistoryReadDataCompleteEventHandler)transaction.Callback)(
                    operationHandle,
                    transaction.CallbackData,
                    result,
                    false);
                return NormeTra.UaBase.StatusCodes.Good;
            }
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryReadData()");
                }
            }
        }
        #endregion

        #region HistoryReadAtTime Implementation
        /// <summary>
        /// Reads the data at the specified time.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="details">The details.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="indexRange">The index range.</param>
        /// <param name="dataEncoding">The data encoding.</param>
        /// <param name="continuationPoint">The continuation point.</param>
        protected virtual NormeTra.UaBase.HistoryReadResult HistoryReadAtTime(
            RequestContext context,
            NormeTra.UaBase.ReadAtTimeDetails details,
            HistoryDataHandle nodeHandle,
            string indexRange,
            NormeTra.UaBase.QualifiedName dataEncoding,
            ref HistoryContinuationPoint continuationPoint)
        {
            if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeData)
            {
                NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.HistoryDataReadAtTime(NodeId={0})", nodeHandle.NodeId);
            }

            try
            {
                // initialize result.
                NormeTra.UaBase.HistoryReadResult result = new NormeTra.UaBase.HistoryReadResult();

                // check for continuation point.
                HistoryDataReadAtTimeContinuationPoint atTimeContinuationPoint = null;

                if (continuationPoint != null)
                {
                    atTimeContinuationPoint = continuationPoint as HistoryDataReadAtTimeContinuationPoint;

                    // A continuation point of another kind cannot resume an at-time read, so it
                    // gives BadContinuationPointInvalid.
                    if (atTimeContinuationPoint == null)
                    {
                        return new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadContinuationPointInvalid };
                    }

                    // clear to ensure a new continuation point is returned.
                    continuationPoint = null;
                }

                // create new continuation point.
                else
                {
                    // The ReadAtTimeDetails overload of CreateHistoryContinuationPoint is the one
                    // chosen, by the type of details.
                    atTimeContinuationPoint = CreateHistoryContinuationPoint(context, details, nodeHandle, indexRange, dataEncoding);

                    if (atTimeContinuationPoint == null)
                    {
                        return new NormeTra.UaBase.HistoryReadResult() { StatusCode = NormeTra.UaBase.StatusCodes.BadHistoryOperationUnsupported };
                    }
                }

                // initialize history data object.
                NormeTra.UaBase.HistoryData history = new NormeTra.UaBase.HistoryData();

                // calculate historical data.
                for (int ii = 0; ii < details.ReqTimes.Count; ii++)
                {
                    // Each requested time moves the reader with Move, and UseSimpleBounds is
                    // passed through. Each pass adds exactly one value, so the result has one
                    // value per entry in ReqTimes, in the same order. continuationPoint is never
                    // set again after being cleared, so an at-time read returns all requested
                    // times in one result, whatever MaxHistoryDataValuesPerRead is.
                    atTimeContinuationPoint.Reader.Move(details.ReqTimes[ii], false, atTimeContinuationPoint.UseSimpleBounds);

                    // value1 is the reader's value after the move. When its source timestamp
                    // equals the requested time, it is returned unchanged, with no interpolation
                    // and no change to its status.
                    NormeTra.UaBase.DataValue value1 = atTimeContinuationPoint.Reader.GetValue();

                    // check for an exact match.
                    if (value1.SourceTimestamp == details.ReqTimes[ii])
                    {
                        history.DataValues.Add(value1);
                        continue;
                    }

                    // get the second value.
                    NormeTra.UaBase.DataValue value2 = null;

                    // isPartial records that Bad values were skipped while looking for the value
                    // after value1.
                    bool isPartial = false;

                    // The forward scan finds the second point. With simple bounds, the very next
                    // value is taken whatever its status. Otherwise Bad values are skipped until a
                    // value that is not Bad is found. value2 stays null only if the reader has no
                    // further value; if the data ends after skipped Bad values, value2 is the last
                    // Bad one.
                    while (atTimeContinuationPoint.Reader.Next())
                    {
                        value2 = atTimeContinuationPoint.Reader.GetValue();

                        if (atTimeContinuationPoint.UseSimpleBounds)
                        {
                            break;
                        }

                        if (!value2.StatusCode.IsBad())
                        {
                            break;
                        }

                        isPartial = true;
                    }

                    // interpolate value.
                    NormeTra.UaBase.DataValue interpolatedValue = null;

                    // Stepped interpolation uses only value1. Sloped interpolation also uses
                    // value2, which may be null or Bad at the end of the data.
                    if (atTimeContinuationPoint.Stepped)
                    {
                        interpolatedValue = NormeTra.UaServer.AggregateCalculator.SteppedInterpolate(details.ReqTimes[ii], value1);

                        // Skipped Bad data downgrades a result that is not Bad by setting the
                        // UncertainDataSubNormal code bits; a Bad result is left as it is.
                        // Example: Good at t0, Bad at t1 and t2, Good at t3, a request between t0
                        // and t3, and simple bounds off give isPartial true, so the interpolated
                        // value comes back uncertain.
                        if (NormeTra.UaBase.StatusCode.IsNotBad(interpolatedValue.StatusCode) && isPartial)
                        {
                            interpolatedValue.StatusCode = interpolatedValue.StatusCode.SetCodeBits(NormeTra.UaBase.StatusCodes.UncertainDataSubNormal);
                        }
                    }
                    else
                    {
                        interpolatedValue = NormeTra.UaServer.AggregateCalculator.SlopedInterpolate(details.ReqTimes[ii], value1, value2);

                        // The sloped branch applies the same downgrade, so skipped Bad points mark
                        // the result uncertain whichever interpolation was used.
                        if (NormeTra.UaBase.StatusCode.IsNotBad(interpolatedValue.StatusCode) && isPartial)
                        {
                            interpolatedValue.StatusCode = interpolatedValue.StatusCode.SetCodeBits(NormeTra.UaBase.StatusCodes.UncertainDataSubNormal);
                        }

                    }

                    // add interpolated value - see 6.5.1 section 5.3.38
                    history.DataValues.Add(interpolatedValue);
                }

                // encode history data as an extension object.
                result.HistoryData = new NormeTra.UaBase.ExtensionObject(history);

                // return result.
                return result;
            }
            catch (System.Exception e)
            {
                // Exceptions, for example from the reader or the interpolation, become this
                // operation's status, and the values already computed for earlier requested times
                // are dropped.
                return new NormeTra.UaBase.HistoryReadResult() { StatusCode = new NormeTra.UaBase.StatusCode(e) };
            }
            finally
            {
                if (NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    NormeTra.UaBase.TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.HistoryDataReadAtTime()");
                }
            }
        }
        #endregion
    }
}
