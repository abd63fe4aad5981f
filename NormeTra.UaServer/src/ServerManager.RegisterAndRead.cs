/*
 * Handles the register, unregister, cancel and read services of the server session, and the final
 * step of an asynchronous translate request. RegisterNodes, UnregisterNodes and Cancel work
 * synchronously: they validate the request, act on the session and return a response header. A
 * read is asynchronous. BeginRead checks the request, resolves each node through RootNodeManager,
 * opens one data transaction per I/O manager and starts the reads. Each finished read arrives in
 * OnReadComplete, which fills its result slot while holding a lock on the shared
 * ReadAsyncRequestData. When that object reports the request done, EndRead builds the response and
 * hands it on through OnAsyncRequestComplete.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NormeTra.UaServer.Model;
#endregion

namespace NormeTra.UaServer
{
    /// Implements a server object that supports a UA server interface.
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region Private Methods
        /// <summary>
        /// Completes a translate request: it fills empty result slots, adds diagnostics when the
        /// client asked for them and a result is not Good, then attaches the response to the
        /// incoming request. Any exception is passed to OnAsyncRequestError with the same
        /// doNotBlockThread flag, so the caller always gets either a response or an error.
        /// </summary>
        private void EndTranslate(TranslateAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndTranslate");
            }

            try
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("TranslateResults={0}", new Variant(new List<StatusCode>(data.Results.Select(
                        i => i.StatusCode))));
                }

                // A request whose status shows client cancellation gets no response here. Cancel
                // reports such requests through OnAsyncRequestError instead.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    return;
                }

                bool errorOccurred = false;

                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        // The placeholder ensures every slot holds a result, so the loops below
                        // can read StatusCode without null checks and the client never receives a
                        // null entry.
                        data.Results[ii] = new BrowsePathResult() { StatusCode = StatusCodes.BadUnexpectedError };    
                    }

                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        errorOccurred = true;
                    }
                }

                // DiagnosticInfos is only rebuilt when at least one result is not Good and the
                // mask contains an operation-level bit; otherwise it keeps its current value. For
                // three results with only the second bad, the list becomes null, diagnostic, null.
                if (errorOccurred && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        // The null entry is added first so that index ii exists before it is
                        // assigned, which keeps DiagnosticInfos aligned one-to-one with Results.
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                TranslateBrowsePathsToNodeIdsResponse response = new TranslateBrowsePathsToNodeIdsResponse()
                {
                    Results = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // The response must be stored on the incoming request before completion is
                // signalled, because OnAsyncRequestComplete receives only the context and the
                // incoming object.
                data.Incoming.Response = response;
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndTranslate");
                }
            }
        }
        #endregion

        #region IServerMethods Members
        /// <summary>
        /// Returns one id per input id, in the same order. Null ids and ids whose browse handle
        /// cannot be obtained are returned unchanged. Valid ids are replaced by the id of a new
        /// session registration. The empty-list and limit checks throw before ValidateRequest, so
        /// these errors bypass OnRequestError.
        /// </summary>
        public override ResponseHeader RegisterNodes(
            RequestHeader requestHeader,
            NodeIdCollection nodesToRegister,
            out NodeIdCollection registeredNodeIds)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.RegisterNodes");
            }

            if (nodesToRegister == null || nodesToRegister.Count == 0)
            {
                throw new StatusException(StatusCodes.BadNothingToDo);
            }

            // The limit comes from the session limits. With a limit of 1000, a list of 1001 ids is
            // rejected as a whole and nothing is registered.
            if (nodesToRegister.Count > m_sessionLimits.MaxNodesPerRegisterNodes)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToRegister.Count={0}", nodesToRegister.Count);

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // Distinct affects only the trace output. Duplicate ids are still each
                    // processed and each get their own output entry.
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant(nodesToRegister.Distinct()));
                }
            }

            // Assigned before the try so that the return in the catch block satisfies the
            // out-parameter rule. A caller therefore sees null when the error happens before the
            // output collection is created.
            registeredNodeIds = null;
            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.RegisterNodes);

            try
            {
                if (nodesToRegister == null || nodesToRegister.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }
                
                registeredNodeIds = new NodeIdCollection();

                for (int ii = 0; ii < nodesToRegister.Count; ii++)
                {
                    // return a null node id to indicate a bad node id.
                    if (NodeId.IsNull(nodesToRegister[ii]))
                    {
                        registeredNodeIds.Add(nodesToRegister[ii]);
                        continue;
                    }

                    // need to ensure the node is valid and can be accessed.
                    BrowseHandle browseHandle = null;

                    // When the handle lookup is bad, the input id is echoed back and no
                    // registration is made. This still adds one entry, so output positions keep
                    // matching input positions.
                    if (RootNodeManager.GetBrowseHandle(context, null, nodesToRegister[ii], out browseHandle).IsBad())
                    {
                        registeredNodeIds.Add(nodesToRegister[ii]);
                        continue;
                    }

                    // create registered node.
                    RegisteredNode registeredNode = context.Session.RegisterNode(nodesToRegister[ii]);
                    // The browse handle obtained during the access check is kept on the
                    // registration, together with the id returned to the client.
                    registeredNode.BrowseHandle = browseHandle;
                    registeredNodeIds.Add(registeredNode.RegisteredNodeId);
                }

                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                // Exceptions from the session or the node manager become an error response header
                // instead of propagating to the caller.
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.RegisterNodes");
                }
            }
        }

        /// Unregisters one or more previously registered nodes.
        public override ResponseHeader UnregisterNodes(RequestHeader requestHeader, NodeIdCollection nodesToUnregister)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.UnregisterNodes");
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToUnregister.Count={0}", nodesToUnregister.Count);

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant(nodesToUnregister.Distinct()));
                }
            }

            // Unlike RegisterNodes, the empty-list check runs inside the try after validation, so
            // BadNothingToDo is turned into a response header by OnRequestError.
            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.UnregisterNodes);

            try
            {
                if (nodesToUnregister == null || nodesToUnregister.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // unregister all nodes.
                for (int ii = 0; ii < nodesToUnregister.Count; ii++)
                {
                    // Each id is passed to the session in order. The call's outcome is not
                    // examined, and no per-node status is returned to the client.
                    context.Session.UnregisterNode(nodesToUnregister[ii]);
                }

                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.UnregisterNodes");
                }
            }
        }
        #endregion

        #region IServerMethods Members
        /// <summary>
        /// Finds the session's pending requests that match the given handle and completes each of
        /// them with a BadRequestCancelledByClient error. The Cancel request itself is then
        /// completed normally.
        /// </summary>
        public override ResponseHeader Cancel(RequestHeader requestHeader, uint requestHandle, out uint cancelCount)
        {
            // Assigned first so that every return path, including the error path in the catch
            // block, leaves the out parameter set.
            cancelCount = 0;

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.Cancel");
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestHandle={0}", requestHandle);
            }

            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.Cancel);

            try
            {
                // ToArray takes a snapshot of the matching requests before any of them is
                // completed, so the loop does not depend on the session's collection while errors
                // are being sent.
                RequestContext[] cancelledRequests = context.Session.CancelRequests(requestHandle).ToArray();

                for (int ii = 0; ii < cancelledRequests.Length; ii++)
                {
                    RequestContext cancelledContext = cancelledRequests[ii];
                    // False is passed for doNotBlockThread. Each cancelled request is answered
                    // here, and the end methods then skip requests marked as cancelled by the
                    // client.
                    OnAsyncRequestError(cancelledContext, cancelledContext.Incoming, false, new StatusException(StatusCodes.BadRequestCancelledByClient));
                }

                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.Cancel");
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Starts an asynchronous read. The method has no catch block, so a validation failure
        /// propagates to the caller, and no response is produced here. Results are filled index by
        /// index, either directly for items that fail at once or later by OnReadComplete. EndRead
        /// runs on whichever thread observes the final completion.
        /// </summary>
        private void BeginRead(IEndpointIncomingRequest incoming)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginRead");
            }

            try
            {
                ReadRequest request = (ReadRequest)incoming.Request;

                if (request.NodesToRead == null || request.NodesToRead.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // Negative ages are rejected. Zero is accepted and is passed unchanged to each I/O
                // manager's transaction.
                if (request.MaxAge < 0)
                {
                    throw new StatusException(StatusCodes.BadMaxAgeInvalid);
                }

                // The enum is cast to int so that undefined values received from the client are
                // caught. Anything outside the range 0 to 3 is rejected before any node is
                // touched.
                if ((int)request.TimestampsToReturn < 0 || (int)request.TimestampsToReturn > 3)
                {
                    throw new StatusException(StatusCodes.BadTimestampsToReturnInvalid);
                }

                // check if the number of nodes to read exceeds the limit.
                if (request.NodesToRead.Count > m_sessionLimits.MaxNodesPerRead)
                {
                    throw new StatusException(StatusCodes.BadTooManyOperations);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToRead.Count={0}", request.NodesToRead.Count);

                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall(
                            "NodeIds={0}", 
                            new Variant(new List<NodeId>(request.NodesToRead.Select(
                                i => i.NodeId).Distinct())));
                    }
                }

                // The request is validated only after the parameter checks, so parameter errors
                // are thrown without a request context being created.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.Read);

                // allocate storage for the results.
                DataValueCollection results = new DataValueCollection(request.NodesToRead.Count);
                
                // start operations.
                List<NodeAttributeOperationHandle> operations = new List<NodeAttributeOperationHandle>(request.NodesToRead.Count);
                // One transaction is opened per I/O manager, the first time a node handled by that
                // manager appears. Later nodes of the same manager reuse that transaction.
                Dictionary<IIOManager,TransactionHandle> transactions = new Dictionary<IIOManager,TransactionHandle>();

                // create a data object to hold the results.
                ReadAsyncRequestData data = new ReadAsyncRequestData()
                {
                    Context = context,
                    Incoming = incoming,
                    Request = request,
                    Results = results,
                    OperationCount = request.NodesToRead.Count
                };

                // The flag is OR-ed with each OperationComplete call. Once any call has reported
                // the request finished, it stays true.
                bool operationComplete = false;

                for (int ii = 0; ii < request.NodesToRead.Count; ii++)
                {
                    // get a handle for the node.
                    NodeAttributeHandle nodeHandle = null;

                    StatusCode error = RootNodeManager.GetNodeHandle(context, request.NodesToRead[ii].NodeId, request.NodesToRead[ii].AttributeId, out nodeHandle);

                    // check for errors.
                    if (StatusCode.IsBad(error))
                    {
                        // Every branch of this loop appends exactly one entry, so results[ii]
                        // always corresponds to NodesToRead[ii]. A node that fails here counts as
                        // a finished operation right away.
                        results.Add(new DataValue(error));
                        operationComplete = (data.OperationComplete()) || operationComplete;
                        continue;
                    }

                    // find the I/O manager that is associated with the handle.
                    TransactionHandle transaction = null;

                    if (!transactions.TryGetValue(nodeHandle.IOManager, out transaction))
                    {
                        // OnReadComplete is registered as the callback, with data as user data.
                        // Completions from this manager therefore reach the shared request object.
                        error = nodeHandle.IOManager.BeginDataTransaction(context, (uint)request.NodesToRead.Count, request.MaxAge, request.TimestampsToReturn, TransactionType.Read, (ReadCompleteEventHandler)OnReadComplete, data, out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            results.Add(new DataValue(error));
                            operationComplete = (data.OperationComplete()) || operationComplete;
                            continue;
                        }

                        // The transaction is cached only after it opens successfully. A failed
                        // open is retried for the next node that uses the same manager.
                        transactions.Add(nodeHandle.IOManager, transaction);
                    }

                    // save context and handle.
                    operations.Add(new NodeAttributeOperationHandle(nodeHandle)
                    {
                        Index = ii,
                        Transaction = transaction
                    });

                    // The null placeholder holds this item's position until OnReadComplete or the
                    // error path below fills it. EndRead turns any slot that is still null into
                    // BadUnexpectedError.
                    results.Add(null);
                }

                // begin read.
                if (operations.Count > 0)
                {
                    for (int ii = 0; ii < operations.Count; ii++)
                    {
                        NodeAttributeOperationHandle operation = operations[ii];
                        // operation.Index maps the handle back to its position in NodesToRead and
                        // results, because the operations list skips nodes that failed earlier.
                        StatusCode error = operation.IOManager.BeginRead(operations[ii], request.NodesToRead[operation.Index]);
                    
                        // check for errors.
                        if (StatusCode.IsBad(error))
                        {
                            // The lock is needed because OnReadComplete locks the same object and
                            // may already be writing results for other items on other threads.
                            lock (data)
                            {
                                results[operation.Index] = new DataValue(error);
                                operationComplete = (data.OperationComplete()) || operationComplete;
                            }
                        }
                    }
                }
                
                // ensure transactions are terminated.
                foreach (KeyValuePair<IIOManager,TransactionHandle> ii in transactions)
                {
                    // Every opened transaction is finished, even when some or all of its reads
                    // failed to start.
                    ii.Key.FinishDataTransaction(ii.Value);
                }
                
                // close transactions, send response.
                if (operationComplete)
                {
                    // EndRead is called here only when this thread saw the final completion, for
                    // example when every item failed synchronously. Otherwise, the OnReadComplete
                    // call that finishes the last item calls EndRead.
                    EndRead(data, false);
                }
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginRead");
                }
            }
        }

        /// Called when a read operation completes.
        private void OnReadComplete(NodeAttributeOperationHandle operationHandle, object userData, DataValue dataValue, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnReadComplete");
            }

            try
            {
                // get data object.
                ReadAsyncRequestData data = userData as ReadAsyncRequestData;

                // update results.
                bool operationComplete = false;

                lock (data)
                {
                    data.Results[operationHandle.Index] = dataValue;

                    // Filter the '0' timestamps here as we replace them with the actual time later on.
                    if (data.Request.TimestampsToReturn != TimestampsToReturn.Both)
                    {
                        // dataValue is the same object that was just stored in Results, so the
                        // filter applies to the stored result. With Both, the filter is skipped
                        // and both timestamps are kept.
                        dataValue.ApplyTimestampFilter(data.Request.TimestampsToReturn);
                    }

                    // threads in the stack will block if OnComplete is called.
                    operationComplete = (data.OperationComplete()) || operationComplete;
                }

                // close transactions, send response.
                if (operationComplete)
                {
                    // This runs outside the lock, so response building and sending do not hold up
                    // other completions that are waiting on the same data object.
                    EndRead(data, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnReadComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnReadComplete");
                }
            }
        }

        /// Called when a read operation completes.
        private void EndRead(ReadAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndRead");
            }

            try
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("ReadResults={0}", new Variant(new List<StatusCode>(data.Results.Select(
                        i => i.StatusCode))));
                }

                // A cancelled request was already answered with an error by Cancel, so no response
                // is sent for it here.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    return;
                }

                bool errorOccurred = false;

                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        data.Results[ii] = new DataValue(StatusCodes.BadUnexpectedError);
                    }

                    // only return the requested timestamps.
                    if (data.Request.TimestampsToReturn != TimestampsToReturn.Server &&
                        data.Request.TimestampsToReturn != TimestampsToReturn.Both)
                    {
                        // The server timestamp is kept only for Server or Both. With Source, for
                        // example, the server timestamp is reset to DateTime.MinValue with zero
                        // picoseconds.
                        data.Results[ii].ServerTimestamp = DateTime.MinValue;
                        data.Results[ii].ServerPicoseconds = 0;
                    }

                    if (data.Request.TimestampsToReturn != TimestampsToReturn.Source &&
                        data.Request.TimestampsToReturn != TimestampsToReturn.Both)
                    {
                        // The source timestamp is kept only for Source or Both. With the remaining
                        // setting, both timestamps end up reset.
                        data.Results[ii].SourceTimestamp = DateTime.MinValue;
                        data.Results[ii].SourcePicoseconds = 0;
                    }
                    
                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        errorOccurred = true;
                    }
                }

                // As in EndTranslate, DiagnosticInfos is only built when some result is not Good
                // and the client's mask contains an operation-level bit.
                if (errorOccurred && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            // Only non-Good entries get a diagnostic object. Good entries stay
                            // null, so DiagnosticInfos keeps the same positions as Results.
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                ReadResponse response = new ReadResponse()
                {
                    Results = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                data.Incoming.Response = response;
                // This passes on the doNotBlockThread flag from the completion that triggered it.
                // The value is false when EndRead is called from BeginRead.
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndRead");
                }
            }
        }
        #endregion
    }
}
