/*
 * Handles the asynchronous tail of Browse and the full BrowseNext and
 * TranslateBrowsePathsToNodeIds services. Each Begin method validates the request, creates a
 * per-request data object with one result slot per requested item in request order, fills rejected
 * items at once and hands the rest to node managers with a completion callback. Node-manager
 * callbacks and the Begin methods' own error paths write into that shared object under lock(data)
 * and report each finished item through OperationComplete. Whichever thread sees OperationComplete
 * return true calls the End method, which fills leftover slots, adds diagnostics and sends the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using NormeTra.UaBase;
using NormeTra.UaServer.Model;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The server implementation.
    /// </summary>
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region Browse Service
        /// <summary>
        /// Completes the processing of the Browse request.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="doNotBlockThread">if set to <c>true</c> it will not block the threads of the calling operation.</param>
        private void EndBrowse(BrowseAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("=> ServerManager.EndBrowse"); }

            try
            {
                // The outer check avoids building the three per-result trace lists at all when
                // interface-call tracing is off.
                if (TraceBase.IncludeInterfaceCall)
                {
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("BrowseResults={0}", (Variant)data.Results.Select(i => i.StatusCode).ToList()); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("References.Count={0}", (Variant)data.Results.Select(i => i.References.Count).ToList()); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("ContinuationPoints={0}", (Variant)data.Results.Select(i => i.ContinuationPoint).ToList()); }
                }

                // check if the request has been cancelled.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    // A request the client cancelled gets no response here and
                    // OnAsyncRequestComplete is not called for it.
                    return;
                }

                // create the response.
                bool diagInfo = false;

                // Normalises every slot before the response is built, so the diagnostics pass
                // below can read StatusCode on each entry.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        // A slot still holding the null placeholder set when the request began had
                        // no result delivered, and is reported as BadTimeout.
                        data.Results[ii] = new BrowseResult { StatusCode = StatusCodes.BadTimeout };
                    }

                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        diagInfo = true;
                    }
                }

                // Diagnostics are only built when at least one result is not Good and the client
                // asked for any operation-level diagnostics bit; otherwise DiagnosticInfos keeps
                // whatever data already holds.
                if (diagInfo && ((data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0))
                {
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    // Builds a list parallel to Results: for results [Good, BadNodeIdUnknown] it
                    // becomes [null, diagnostics for BadNodeIdUnknown].
                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                BrowseResponse response = new BrowseResponse
                {
                    Results         = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // The response is attached to the incoming request before OnAsyncRequestComplete,
                // which completes that same request object.
                data.Incoming.Response = response;
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception exception)
            {
                // Any exception while building the response is routed to OnAsyncRequestError with
                // the same blocking preference, so the client still gets an answer.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, exception);
            }
            finally
            {
                if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("<= ServerManager.EndBrowse"); }
            }
        }
        #endregion

        #region Browse Next Service
        /// <summary>
        /// Called when the service was received.
        /// </summary>
        /// <param name="incoming">The incoming.</param>
        private void BeginBrowseNext(IEndpointIncomingRequest incoming)
        {
            if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("=> ServerManager.BeginBrowseNext"); }

            try
            {
                // check for valid request.
                var request = (BrowseNextRequest)incoming.Request;

                // No catch follows in this method, so this StatusException leaves BeginBrowseNext
                // and the request is never registered as asynchronous work.
                if (request.ContinuationPoints == null || request.ContinuationPoints.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                if (TraceBase.IncludeInterfaceCall)
                {
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("ContinuationPoints.Count={0}", request.ContinuationPoints.Count); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("ContinuationPoints={0}", (Variant)request.ContinuationPoints); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("ReleaseContinuationPoints={0}", request.ReleaseContinuationPoints); }
                }

                // Validation happens after the cheap empty check; the returned context supplies
                // the session from which continuation points are restored below.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.BrowseNext);

                // build output lists.
                BrowseResultCollection results = new BrowseResultCollection(request.ContinuationPoints.Count);
                // continuationPoints and operationHandles hold only restorable points and stay
                // index-aligned with each other, unlike results, which has one entry per requested
                // point.
                List<ContinuationPoint> continuationPoints = new List<ContinuationPoint>(request.ContinuationPoints.Count);
                List<BrowseOperationHandle> operationHandles = new List<BrowseOperationHandle>(request.ContinuationPoints.Count);

                // data.ContinuationPoints is aligned with request positions, including null for
                // invalid points, so OnBrowseNextComplete can find the settings for a result by
                // its handle's Index.
                BrowseNextAsyncRequestData data = new BrowseNextAsyncRequestData
                {
                    Context = context,
                    Incoming = incoming,
                    Request = request,
                    ContinuationPoints = new List<ContinuationPoint>(),
                    Results = results,
                    OperationCount = request.ContinuationPoints.Count
                };

                // validate continuation points.
                bool complete = false;

                // Every iteration adds exactly one entry to results and to
                // data.ContinuationPoints, which keeps list position equal to request position ii.
                for (int ii = 0; ii < request.ContinuationPoints.Count; ii++)
                {
                    // recover the continuation point.
                    ContinuationPoint continuationPoint = context.Session.RestoreContinuationPoint(request.ContinuationPoints[ii]);

                    if (continuationPoint == null)
                    {
                        // Taken for consistency with the callback paths that also change results
                        // and the completion count under this lock.
                        lock (data)
                        {
                            // invalid continuation point.
                            results.Add(new BrowseResult { StatusCode = StatusCodes.BadContinuationPointInvalid });
                            data.ContinuationPoints.Add(null);
                            // OR-ing keeps the flag true once any call has reported that the last
                            // operation finished.
                            complete = data.OperationComplete() || complete;
                            continue;
                        }
                    }

                    continuationPoints.Add(continuationPoint);
                    // Index records the request position so a result delivered later can be stored
                    // in the right slot.
                    operationHandles.Add(new BrowseOperationHandle(continuationPoint.NodeToBrowse, continuationPoint.ViewToBrowse) { Index = ii });

                    // Null placeholder for an operation still in flight; EndBrowseNext turns any
                    // that remain into BadTimeout.
                    results.Add(null);
                    data.ContinuationPoints.Add(continuationPoint);
                }
                
                if (continuationPoints.Count > 0)
                {
                    // call the node managers.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        BrowseOperationHandle operationHandle = operationHandles[ii];
                        ContinuationPoint continuationPoint = continuationPoints[ii];

                        // Each point goes back to the node manager that created it, together with
                        // the request's ReleaseContinuationPoints flag; data is returned to
                        // OnBrowseNextComplete as userData.
                        StatusCode error = continuationPoint.NodeManager.BeginBrowse(
                            context,
                            operationHandle,
                            continuationPoint,
                            request.ReleaseContinuationPoints,
                            (BrowseCompletedEventHandler)OnBrowseNextComplete,
                            data);

                        // A bad status from BeginBrowse is treated as that operation's final
                        // result here, under the lock because callbacks for earlier handles may
                        // already be writing into data.
                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                results[operationHandle.Index] = new BrowseResult { StatusCode = error };
                                complete = data.OperationComplete() || complete;
                            }
                        }
                    }
                }

                // check if the last operation completed.
                if (complete)
                {
                    // Runs on the request thread with doNotBlockThread false; when the last
                    // operation finishes in a callback instead, that callback calls EndBrowseNext.
                    EndBrowseNext(data, false);
                }
            }
            finally
            {
                if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("<= ServerManager.BeginBrowseNext"); }
            }
        }

        /// <summary>
        /// Called when a BrowseNext operation completes.
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <param name="userData">The user data.</param>
        /// <param name="browseResult">The browse result.</param>
        /// <param name="continuationPoint">The continuation point.</param>
        /// <param name="doNotBlockThread">true if the AddressSpace should not block thread while pending.</param>
        private void OnBrowseNextComplete(
           BrowseOperationHandle handle,
           object userData,
           BrowseResult browseResult,
           ContinuationPoint continuationPoint,
           bool doNotBlockThread)
        {
            if (TraceBase.IncludeProgramFlow) { TraceBase.ProgramFlow("=> ServerManager.OnBrowseNextComplete"); }

            try
            {
                // complete request if done.
                var callbackData = userData as BrowseNextAsyncRequestData;
                // userData is the BrowseNextAsyncRequestData that BeginBrowseNext passed to each
                // node manager's BeginBrowse.
                bool complete = false;

                // Serialises writes to the shared result list, the continuation-point counter and
                // the completion count across concurrent callbacks.
                lock (callbackData)
                {
                    // save the new references.
                    callbackData.Results[handle.Index] = browseResult;

                    // apply a filter if requested.
                    for (int ii = 0; ii < browseResult.References.Count; ii++)
                    {
                        // The mask comes from the settings of the continuation point restored for
                        // the same request position, so every reference is trimmed as that
                        // original browse asked.
                        callbackData.ContinuationPoints[handle.Index].Settings.ApplyResultMask(browseResult.References[ii]);
                    }

                    // check if there is a continuation point.
                    if (continuationPoint != null)
                    {
                        // check that the maximums have not been exceeded.
                        if (callbackData.ContinuationPointCount >= m_sessionLimits.MaxBrowseContinuationPoints)
                        {
                            callbackData.Results[handle.Index] = new BrowseResult { StatusCode = StatusCodes.BadNoContinuationPoints };
                            // A point that is not saved in the session is disposed here, since
                            // nothing else keeps hold of it.
                            continuationPoint.Dispose();
                        }
                        else
                        {
                            callbackData.ContinuationPointCount++;
                            // Saving in the session lets a later BrowseNext restore this point
                            // through RestoreContinuationPoint.
                            callbackData.Context.Session.SaveContinuationPoint(continuationPoint);
                        }
                    }

                    complete = callbackData.OperationComplete() || complete;
                }

                // The End call runs after the lock is released, so building and sending the
                // response does not hold the per-request lock.
                if (complete)
                {
                    EndBrowseNext(callbackData, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Errors are traced and not rethrown into the node manager that invoked the
                // callback.
                TraceBase.Error(e, "Unexpected error processing OnBrowseNextComplete.");
            }
            finally
            {
                if (TraceBase.IncludeProgramFlow) { TraceBase.ProgramFlow("<= ServerManager.OnBrowseNextComplete"); }
            }
        }

        /// <summary>
        /// Completes the processing of an BrowseNext request.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="doNotBlockThread">if set to <c>true</c> [do not block thread].</param>
        private void EndBrowseNext(BrowseNextAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("=> ServerManager.EndBrowseNext"); }

            try
            {
                if (TraceBase.IncludeInterfaceCall)
                {
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("BrowseResults={0}", (Variant)data.Results.Select(i => i.StatusCode).ToList()); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("References.Count={0}", (Variant)data.Results.Select(i => i.References.Count).ToList()); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("ContinuationPoints={0}", (Variant)data.Results.Select(i => i.ContinuationPoint).ToList()); }
                }

                // check if the request has been cancelled.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    return;
                }

                // create the response.
                bool diagInfo = false;

                // Same completion steps as EndBrowse: fill null slots with BadTimeout and note
                // whether any result is not Good.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        data.Results[ii] = new BrowseResult { StatusCode = StatusCodes.BadTimeout };
                    }

                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        diagInfo = true;
                    }
                }

                // Diagnostics are built only when a result failed and operation-level diagnostics
                // were requested, one entry per result with null for Good ones.
                if (diagInfo && ((data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0))
                {
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                BrowseNextResponse response = new BrowseNextResponse
                {
                    Results         = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // Setting Response first matters because OnAsyncRequestComplete finishes the
                // incoming request that carries it.
                data.Incoming.Response = response;
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception exception)
            {
                // Failures while building the response go to OnAsyncRequestError with the caller's
                // blocking preference.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, exception);
            }
            finally
            {
                if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("<= ServerManager.EndBrowseNext"); }
            }
        }
        #endregion
        #region Translate Service
        /// <summary>
        /// Called when the service was received.
        /// </summary>
        /// <param name="incoming">The incoming.</param>
        private void BeginTranslate(IEndpointIncomingRequest incoming)
        {            
            if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("=> ServerManager.BeginTranslate"); }

            try
            {
                // check for valid request.
                var request = (TranslateBrowsePathsToNodeIdsRequest)incoming.Request;

                // An absent or empty list is rejected for the whole request; this method has no
                // catch, so the StatusException leaves it.
                if (request.BrowsePaths == null || request.BrowsePaths.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // Rejects the whole request when it holds more paths than the session limit,
                // before any node manager is called.
                if (request.BrowsePaths.Count > m_sessionLimits.MaxNodesPerTranslateBrowsePathsToNodeIds)
                {
                    throw new StatusException(StatusCodes.BadTooManyOperations);
                }

                if (TraceBase.IncludeInterfaceCall)
                {
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("BrowsePaths.Count={0}", request.BrowsePaths.Count); }
                    if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("StartingNodes={0}", (Variant)request.BrowsePaths.Select(i => i.StartingNode).Distinct().ToList()); }
                }

                // Validation runs after both count checks, so requests rejected above never reach
                // ValidateRequest.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.TranslateBrowsePathsToNodeIds);

                // validate the browse path.
                BrowsePathResultCollection results = new BrowsePathResultCollection(request.BrowsePaths.Count);
                // handles holds only paths that passed the checks below; each handle's Index
                // points back into request.BrowsePaths and results.
                List<BrowseOperationHandle> handles = new List<BrowseOperationHandle>(request.BrowsePaths.Count);

                // OperationCount is set to the number of paths, including those rejected in the
                // loop, since each rejection is also reported through OperationComplete.
                TranslateAsyncRequestData data = new TranslateAsyncRequestData
                {
                    Context = context,
                    Incoming = incoming,
                    Request = request,
                    Results = results,
                    OperationCount = request.BrowsePaths.Count
                };

                bool complete = false;

                // Every iteration adds exactly one entry to results, either a final error or a
                // null placeholder, so list position matches path position ii.
                for (int ii = 0; ii < request.BrowsePaths.Count; ii++)
                {
                    // get handle for node being browsed.
                    BrowseHandle browseHandle = null;

                    // The root node manager resolves the starting node; a bad status becomes that
                    // path's result and it is not translated.
                    StatusCode error = RootNodeManager.GetBrowseHandle(context, null, request.BrowsePaths[ii].StartingNode, out browseHandle);

                    if (StatusCode.IsBad(error))
                    {
                        results.Add(new BrowsePathResult { StatusCode = error });
                        complete = data.OperationComplete() || complete;
                        continue;
                    }

                    // check if no elements specified.
                    BrowsePath path = request.BrowsePaths[ii];

                    // A missing or empty relative path fails only this path with BadNothingToDo,
                    // not the whole request.
                    if (path.RelativePath == null || path.RelativePath.Elements.Count <= 0)
                    {
                        results.Add(new BrowsePathResult { StatusCode = StatusCodes.BadNothingToDo });
                        complete = data.OperationComplete() || complete;
                        continue;
                    }
                    
                    // check the target name.
                    bool emptyTargetName = false;

                    // Stops at the first element whose TargetName is null; one such element fails
                    // the whole path.
                    for (int jj = 0; jj < path.RelativePath.Elements.Count; jj++)
                    {
                        if (QualifiedName.IsNull(path.RelativePath.Elements[jj].TargetName))
                        {
                            emptyTargetName = true;
                            break;
                        }
                    }

                    if (emptyTargetName)
                    {
                        results.Add(new BrowsePathResult { StatusCode = StatusCodes.BadBrowseNameInvalid });
                        complete = data.OperationComplete() || complete;
                        continue;
                    }

                    // No view is attached to translate handles; Index maps the eventual result
                    // back to this path.
                    handles.Add(new BrowseOperationHandle(browseHandle, null) { Index = ii });
                    results.Add(null);
                }

                if (handles.Count > 0)
                {
                    for (int ii = 0; ii < handles.Count; ii++)
                    {
                        BrowseOperationHandle handle = handles[ii];

                        // Each accepted path is handed to the node manager that owns its starting
                        // node, with data returned to OnTranslateComplete.
                        StatusCode error = handle.NodeManager.BeginTranslate(
                            context,
                            handle,
                            request.BrowsePaths[handle.Index].RelativePath,
                            0,
                            (TranslateCompletedEventHandler)OnTranslateComplete,
                            data);

                        // A bad status from BeginTranslate becomes that path's final result, under
                        // the lock because callbacks for earlier handles may run concurrently.
                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                results[handle.Index] = new BrowsePathResult { StatusCode = error };
                                complete = data.OperationComplete() || complete;
                            }
                        }
                    }
                }

                if (complete)
                {
                    // Called on the request thread with doNotBlockThread false when the last
                    // operation finished before this method returns.
                    EndTranslate(data, false);
                }
            }
            finally
            {
                if (TraceBase.IncludeInterfaceCall) { TraceBase.InterfaceCall("<= ServerManager.BeginTranslate"); }
            }
        }

        /// <summary>
        /// Called when a Translate operation completes.
        /// </summary>
        /// <param name="operationHandle">The service call handle.</param>
        /// <param name="callbackData">Extra data specified by the caller when initiating the operation.</param>
        /// <param name="browseResult">The browse result.</param>
        /// <param name="doNotBlockThread">Perform blocking wait on another thread.</param>
        private void OnTranslateComplete(
           BrowseOperationHandle operationHandle,
           object callbackData,
           BrowsePathResult browseResult,
           bool doNotBlockThread)
        {            
            if (TraceBase.IncludeProgramFlow) { TraceBase.ProgramFlow("=> ServerManager.OnTranslateComplete"); }

            try
            {
                // callbackData is the TranslateAsyncRequestData that BeginTranslate passed to each
                // node manager.
                var data = callbackData as TranslateAsyncRequestData;
                bool complete = false;

                // Serialises result writes and completion counting with other callbacks and with
                // BeginTranslate's error path.
                lock (data)
                {

                    // A Good result with no targets is reported as BadNoMatch, so success always
                    // carries at least one target.
                    if (browseResult.StatusCode.IsGood() && browseResult.Targets.Count == 0)
                    {
                        browseResult.StatusCode = StatusCodes.BadNoMatch;
                    }

                    // Stored at the handle's Index, the position of the path in the request.
                    data.Results[operationHandle.Index] = browseResult;
                    complete = data.OperationComplete() || complete;
                }

                if (complete)
                {
                    // Called outside the lock with the callback's blocking preference once the
                    // last path has finished.
                    EndTranslate(data, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Errors are traced and not rethrown into the node manager that invoked the
                // callback.
                TraceBase.Error(e, "Unexpected error processing OnTranslateComplete.");
            }
            finally
            {
                if (TraceBase.IncludeProgramFlow) { TraceBase.ProgramFlow("<= ServerManager.OnTranslateComplete"); }
            }
        }
        #endregion
    }
}
