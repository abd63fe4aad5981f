/*
 * Handles the Query service pair, common request validation, response headers and faults,
 * exception-to-status translation, status text loading, and repeated registration with a discovery
 * server. QueryFirst checks the request and resolves a view and a query handle. It then starts an
 * asynchronous query whose callback saves any continuation point in the session and sends the
 * response. QueryNext restores that point from the bytes the client got back. Asynchronous
 * callbacks finish through OnAsyncRequestComplete or OnAsyncRequestError, and synchronous paths
 * use OnRequestComplete or OnRequestError to get a header; each of these stamps the client handle
 * and signals the session, and the error variants also count rejections. Registration runs as a
 * one-shot timer kept in m_registrationTimer that reschedules itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO;
using System.Linq;

using NormeTra.UaBase;
using NormeTra.UaServer.Model;

namespace NormeTra.UaServer
{
	/// <summary>
	/// A generic OPC UA server.
	/// </summary>
	public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region Public Methods

        /// <summary>
        /// BeginQueryFirst
        /// </summary>
        /// <param name="incoming">The incoming.</param>
        /// <exception cref="StatusException"></exception>
        public virtual void BeginQueryFirst(IEndpointIncomingRequest incoming)
        {
            // The matching exit trace sits in the finally block, so it is written even when a
            // StatusException leaves this method for the caller.
            TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginQueryFirst");

            try
            {
                QueryFirstRequest request = (QueryFirstRequest)incoming.Request;

                // check that node class requested.
                if (request.NodeTypes == null || request.NodeTypes.Count == 0)
                {
                    // A missing or empty NodeTypes list gives the query nothing to select, so the
                    // request is rejected before the session is validated.
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // trace the requested type definitions.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeTypes.Count={0}", request.NodeTypes.Count);

                    // Distinct merges repeated type definitions, so three NodeTypes that point at
                    // two types trace as two ids. The list is built only when interface tracing is
                    // on, so normal runs skip the work.
                    IEnumerable<ExpandedNodeId> nodeIds = new List<ExpandedNodeId>(request.NodeTypes.Select(nodeType => nodeType.TypeDefinitionNode).Distinct());
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant(nodeIds));
                }

                // find the context.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.QueryFirst);

                // find the view.
                ViewHandle viewHandle = null;
                // The requested view is resolved through the root node manager with the caller's
                // context. A bad status stops the request before any query handle is created.
                StatusCode error = RootNodeManager.GetViewHandle(context, request.View, out viewHandle);

                if (StatusCode.IsBad(error))
                {
                    throw new StatusException(error);
                }

                // create query handle.
                QueryHandle queryHandle = null;
                // The query handle is bound to the view handle just resolved. Every bad status in
                // this method is rethrown as a StatusException, so the caller sees a single
                // failure path.
                error = GetQueryHandle(context, viewHandle, out queryHandle);

                if (StatusCode.IsBad(error))
                {
                    throw new StatusException(error);
                }

                // create the context
                QueryContinuationPoint continuationPoint = new QueryContinuationPoint()
                {
                    ViewToQuery = viewHandle,
                    QueryHandle = queryHandle,
                    NodeTypes = request.NodeTypes,
                    Filter = request.Filter,
                    MaxDataSetsToReturn = request.MaxDataSetsToReturn,
                    MaxReferencesToReturn = request.MaxReferencesToReturn
                };

                // select the data sets.
                QueryAsyncRequestData callbackData = new QueryAsyncRequestData()
                {
                    Context = context,
                    Incoming = incoming
                };

                // The continuation point holds the whole query state (view, handle, node types,
                // filter and limits), so QueryNext can resume from it alone. BeginQueryNext passes
                // the client's release flag in the third position, and this call passes false.
                // callbackData carries the context and incoming request to OnQueryFirstComplete.
                error = continuationPoint.QueryManager.BeginQuery(
                    context,
                    continuationPoint,
                    false,
                    OnQueryFirstComplete,
                    callbackData);

                // A bad status from BeginQuery is reported to the caller in the same way as the
                // earlier checks.
                if (StatusCode.IsBad(error))
                {
                    throw new StatusException(error);
                }
            }
            finally
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginQueryFirst");
            }
		}

		/// <summary>
		/// Returns a new DefaultScopeMapper on each call. The method is not virtual, so subclasses
		/// cannot replace it.
		/// </summary>
		protected IScopeMapper CreateScopeMapper()
		{
			return new DefaultScopeMapper();
		}

		/// <summary>
		/// Completion callback given to BeginQuery by BeginQueryFirst. callbackData is the
		/// QueryAsyncRequestData built there, and doNotBlockThread is passed on to decide whether
		/// the response is scheduled or completed on the current thread.
		/// </summary>
		private void OnQueryFirstComplete(QueryHandle operationHandle, object callbackData, QueryDataSetCollection queryDataSets, QueryContinuationPoint continuationPoint, ParsingResultCollection parsingResults, ContentFilterResult filterResult, bool doNotBlockThread)
        {
            TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnQueryFirstComplete");

            QueryAsyncRequestData callback = callbackData as QueryAsyncRequestData;

            // check if the context was freed due to a timeout or cancel.
            if (callback.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
            {
                // On this path no response is built and Session.RequestComplete is not called.
                return;
            }

            try
            {
                // fill in diagnostics for any parsing errors.
                bool hasParsingErrors = false;
                DiagnosticInfoCollection diagnosticInfos = null;

                if (parsingResults != null)
                {
                    for (int ii = 0; ii < parsingResults.Count; ii++)
                    {
                        if (parsingResults[ii] == null)
                        {
                            // A null entry becomes a Good result, so each position still carries a
                            // result and the later loop can read StatusCode without a null check.
                            parsingResults[ii] = new ParsingResult()
                            {
                                StatusCode = StatusCodes.Good
                            };
                        }

                        if (parsingResults[ii].StatusCode != StatusCodes.Good)
                        {
                            hasParsingErrors = true;
                        }
                    }

                    // Diagnostics are built only when at least one entry failed and the client
                    // asked for operation-level diagnostics. Otherwise DiagnosticInfos stays null.
                    if (hasParsingErrors)
                    {
                        if ((callback.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                        {
                            diagnosticInfos = new DiagnosticInfoCollection();

                            // The list runs parallel to parsingResults: results [Good, BadX] give
                            // [null, info], so index ii in both lists refers to the same node
                            // type.
                            for (int ii = 0; ii < parsingResults.Count; ii++)
                            {
                                diagnosticInfos.Add(null);

                                if (parsingResults[ii].StatusCode != StatusCodes.Good)
                                {
                                    diagnosticInfos[ii] = CreateDiagnostics(callback.Context, parsingResults[ii].StatusCode);
                                }
                            }
                        }
                    }
                }

                // save query for second query request.
                if (continuationPoint != null)
                {
                    // The point is saved in the session before the response goes out, so its id
                    // can already be restored when the client sends those bytes back in QueryNext.
                    callback.Context.Session.SaveQueryContinuationPoint(continuationPoint);
                }

                // send the response.
                QueryFirstResponse response = new QueryFirstResponse()
                {
                    ContinuationPoint = (continuationPoint != null)?continuationPoint.Id.ToByteArray():null,
                    QueryDataSets = queryDataSets,
                    ParsingResults = parsingResults,
                    DiagnosticInfos = diagnosticInfos,
                    FilterResult = filterResult
                };

                // The response must be on incoming before OnAsyncRequestComplete runs, because
                // that method attaches the header to incoming.Response.
                callback.Incoming.Response = response;

                OnAsyncRequestComplete(
                    callback.Context,
                    callback.Incoming,
                    doNotBlockThread);
            }
            catch (Exception e)
            {
                // Any exception while building or sending the response becomes a ServiceFault
                // through OnAsyncRequestError, which also counts the rejection.
                OnAsyncRequestError(
                    callback.Context,
                    callback.Incoming,
                    doNotBlockThread,
                    e);
            }
            finally
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.OnQueryFirstComplete");
            }
        }


        /// <summary>
        /// BeginQueryNext
        /// </summary>
        /// <param name="incoming">The incoming.</param>
        /// <exception cref="StatusException"></exception>
        public virtual void BeginQueryNext(IEndpointIncomingRequest incoming)
        {
            TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginQueryNext");

            try
            {
                QueryNextRequest request = (QueryNextRequest)incoming.Request;

                // check the continuation point.
                if (request.ContinuationPoint == null || request.ContinuationPoint.Length == 0)
                {
                    // Without a continuation point there is nothing to resume, so BadNothingToDo
                    // is returned before the session is validated.
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // find the context.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.QueryNext);

                // save state.
                QueryAsyncRequestData callbackData = new QueryAsyncRequestData()
                {
                    Context = context,
                    Incoming = incoming
                };

                // find the continuation point.
                QueryContinuationPoint continuationPoint = context.Session.RestoreQueryContinuationPoint(request.ContinuationPoint);

                if (continuationPoint == null)
                {
                    // If the session lookup returns null for the client's bytes, the request fails
                    // with BadContinuationPointInvalid.
                    throw new StatusException(StatusCodes.BadContinuationPointInvalid);
                }

                // select the data sets.
                StatusCode error = continuationPoint.QueryManager.BeginQuery(
                    context,
                    continuationPoint,
                    request.ReleaseContinuationPoint,
                    OnQueryNextComplete,
                    callbackData);

                // The client's ReleaseContinuationPoint flag goes to BeginQuery unchanged. A bad
                // status is raised as a StatusException, as in BeginQueryFirst.
                if (StatusCode.IsBad(error))
                {
                    throw new StatusException(error);
                }
            }
            finally
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginQueryNext");
            }
        }

        /// <summary>
        /// Follows the same flow as OnQueryFirstComplete but has no parsing results, filter result
        /// or diagnostics. A non-null continuation point is saved again and its id returned as
        /// RevisedContinuationPoint; a null one yields a null RevisedContinuationPoint.
        /// </summary>
        private void OnQueryNextComplete(QueryHandle operationHandle, object callbackData, QueryDataSetCollection queryDataSets, QueryContinuationPoint continuationPoint, ParsingResultCollection parsingResults, ContentFilterResult filterResult, bool doNotBlockThread)
        {
            TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnQueryNextComplete");

            QueryAsyncRequestData callback = callbackData as QueryAsyncRequestData;

            // check if the context was freed due to a timeout or cancel.
            if (callback.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
            {
                // A cancelled request gets no response and no RequestComplete call here, as in
                // OnQueryFirstComplete.
                return;
            }

            try {
                // save query for second query request.
                if (continuationPoint != null)
                {
                    // Saving again keeps the point restorable for the next QueryNext call with the
                    // returned id.
                    callback.Context.Session.SaveQueryContinuationPoint(continuationPoint);
                }

                // send the response.
                QueryNextResponse response = new QueryNextResponse()
                {
                    RevisedContinuationPoint = (continuationPoint != null)?continuationPoint.Id.ToByteArray():null,
                    QueryDataSets = queryDataSets,
                };

                callback.Incoming.Response = response;

                OnAsyncRequestComplete(
                    callback.Context,
                    callback.Incoming,
                    doNotBlockThread);
            }
            catch (Exception e)
            {
                OnAsyncRequestError(
                    callback.Context,
                    callback.Incoming,
                    doNotBlockThread,
                    e);
            }
            finally
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.OnQueryNextComplete");
            }
        }

		/// <summary>
		/// Reports the event with a null notifier id. The overload below passes the given notifier,
		/// and both delegate to RootNodeManager.
		/// </summary>
		public void ReportEvent(GenericEvent e)
		{
            this.RootNodeManager.ReportEvent(null, e);
        }

        public void ReportEvent(NodeId notifierId, GenericEvent e)
        {
            this.RootNodeManager.ReportEvent(notifierId, e);
        }

        #endregion
        
        #region Virtual Methods

        /// <summary>
        /// These hooks are empty by default, so a subclass overrides only the ones it needs.
        /// </summary>
        protected virtual void OnRootNodeManagerStarted(RootNodeManager nodeManager)
        {}
        
        protected virtual void OnSessionManagerStarted(SessionManager sessionManager)
        {}

        protected virtual void OnSubscriptionManagerStarted(SubscriptionManager subscriptionManager)
        {}
        
        /// <summary>
        /// Validates the request and returns a request context.
        /// </summary>
        /// <param name="requestHeader">The request.</param>
        /// <param name="incoming">The incoming.</param>
        /// <param name="requestType">Type of the request.</param>
        /// <exception cref="StatusException"></exception>
        protected virtual RequestContext ValidateRequest(RequestHeader requestHeader, IEndpointIncomingRequest incoming, ServiceType requestType)
        {
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
			{
				// The format places the service type in {0} and the client's request handle in
				// {1}.
				TraceBase<TraceServerModuleInfo>.InterfaceCall("VALIDATE[{1}] {0}", requestType, requestHeader.RequestHandle);
			}

            // Base header checks run first, so a malformed header is rejected with the base error
            // even while the server is halted.
            base.ValidateRequest(requestHeader);

            if (!this.IsRunning)
            {
                throw new StatusException(StatusCodes.BadServerHalted);
            }

            // The session manager resolves the session and returns the context. Storing incoming
            // on it lets later code reach the transport request from the context alone.
            RequestContext context = this.SessionManager.ValidateRequest(requestHeader, requestType);
            context.Incoming = incoming;
                        
            return context;
        }

        /// <summary>
        /// Translates an exception.
        /// </summary>
        /// <param name="diagnosticsMasks">The diagnostics masks.</param>
        /// <param name="preferredLocales">The preferred locales.</param>
        /// <param name="e">The e.</param>
        protected virtual StatusCode TranslateException(DiagnosticsMasks diagnosticsMasks, IList<string> preferredLocales, Exception e)
        {
            if (e == null)
            {
                // A null exception maps to the plain Bad code.
                return StatusCodes.Bad;
            }

            StatusException se = e as StatusException;

            if (se == null)
            {
                // Any exception that is not a StatusException becomes BadUnexpectedError, with the
                // exception and its message attached.
                return new StatusCode(e, StatusCodes.BadUnexpectedError, e.Message);
            }

            if (LocalizedText.IsNullOrEmpty(se.LocalizedText) && String.IsNullOrEmpty(se.SymbolicId))
            {
                // With no localized text and no symbolic id there is nothing extra to keep, so the
                // code is only translated for the client's preferred locales.
                return this.ResourceManager.Translate(preferredLocales, se.StatusCode);
            }
            
            StatusCode innerStatus = StatusCodes.Good;

            // The inner status and the localized text are copied only when the client's mask asks
            // for them. For example, a mask with ServiceLocalizedText but no inner-status bits
            // keeps the text and leaves innerStatus Good.
            if ((diagnosticsMasks & (DiagnosticsMasks.ServiceInnerStatusCode | DiagnosticsMasks.ServiceInnerDiagnostics)) != 0)
            {
                innerStatus = se.InnerStatus;
            }

            LocalizedText localizedText = null;

            if ((diagnosticsMasks & DiagnosticsMasks.ServiceLocalizedText) != 0)
            {
                localizedText = se.LocalizedText;
            }

            StatusCode result = new StatusCode(
                se.StatusCode.Code,
                se.SymbolicId,
                se.NamespaceUri,
                localizedText,
                se.AdditionalInfo,
                innerStatus);

            // The rebuilt code keeps the exception's code, symbolic id, namespace and additional
            // info, and is then translated into the preferred locales.
            return this.ResourceManager.Translate(preferredLocales, result);
        }

        /// <summary>
        /// Creates the diagnostics.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="error">The error.</param>
        private DiagnosticInfo CreateDiagnostics(RequestContext context, StatusCode error)
        {
            if ((context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
            {
                // Translation runs only when the status has no Diagnostics yet, so existing
                // details are not replaced.
                if (error.Diagnostics == null)
                {
                    error = this.ResourceManager.Translate(context.PreferredLocales, error);
                }

                return new DiagnosticInfo(error, context.DiagnosticsMasks, false, context.DiagnosticsStrings);
            }

            // Null is returned when operation diagnostics are off, which leaves that slot empty in
            // the parallel lists built by callers.
            return null;
        }

        /// <summary>
        /// Loads the default strings
        /// </summary>
        private void LoadDefaultStrings()
        {
            // find the name of the resource embedded in the assembly.
            Stream stream = null;

            // The first manifest resource whose name ends in .StatusCode.csv, in any case, is
            // used, and the search stops there.
            foreach (string resourceName in typeof(ServerManager).Assembly.GetManifestResourceNames())
            {
                if (resourceName.EndsWith(".StatusCode.csv", StringComparison.OrdinalIgnoreCase))
                {
                    stream = typeof(ServerManager).Assembly.GetManifestResourceStream(resourceName);
                    break;
                }
            }

            // nothing to do if not present.
            if (stream == null)
            {
                // Without that resource no default strings are added to the ResourceManager.
                return;
            }

            // read the file.
            using (StreamReader reader = new StreamReader(stream))
            {
                // Each line is read as name, code and then text. Every skip path reads the next
                // line before continue; without that the loop would repeat the same line forever.
                string line = reader.ReadLine();

                while (line != null)
                {
                    // skip empty lines.
                    if (String.IsNullOrEmpty(line))
                    {
                        line = reader.ReadLine();
                        continue;
                    }

                    // parse the line.
                    string[] fields = line.Split(new char[] { ',' });

                    // skip invalid lines.
                    if (fields.Length < 3)
                    {
                        line = reader.ReadLine();
                        continue;
                    }
                    
                    // subtract the leading '0x'.
                    uint code = 0;

                    try
                    {
                        // The first two characters of the trimmed code field are dropped without
                        // being checked, and the rest is parsed as hex: " 0x1A" becomes "1A",
                        // which gives 26.
                        code = Convert.ToUInt32(fields[1].Trim().Substring(2), 16);
                    }
                    catch (Exception)
                    {
                        // A code field too short for Substring, or not valid hex, throws, and that
                        // line is skipped.
                        line = reader.ReadLine();
                        continue;
                    }

                    // strip out the column containing the code.
                    StringBuilder builder = new StringBuilder();

                    // Fields from index 2 on are joined again with commas, so text that contained
                    // commas survives the split: fields [A, 0x1, b, c] give "b,c".
                    for (int ii = 2; ii < fields.Length; ii++)
                    {
                        if (ii > 2)
                        {
                            builder.Append(',');
                        }

                        builder.Append(fields[ii]);
                    }

                    // save new entry.
                    this.ResourceManager.Add(code, "en-US", builder.ToString());                    
                    // Each entry is stored under the en-US locale, keyed by the parsed code.
                    line = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Used by asynchronous callbacks. It builds a Good header carrying the client's request
        /// handle and a copy of the diagnostics string table, and attaches it to the response
        /// already on incoming.
        /// </summary>
        protected virtual void OnAsyncRequestComplete(RequestContext context, IEndpointIncomingRequest incoming, bool doNotBlockThread)
        {
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
			{
				TraceBase<TraceServerModuleInfo>.InterfaceCall("COMPLETE[{1}] {0}", context.RequestType, context.ClientHandle);
			}

            // create the response header.
            ResponseHeader responseHeader = new ResponseHeader();
            responseHeader.Timestamp = DateTime.UtcNow;
            responseHeader.RequestHandle = context.ClientHandle;
            responseHeader.ServiceResult = StatusCodes.Good;
            responseHeader.StringTable = new StringCollection(context.DiagnosticsStrings);
            
            // send the response.
            incoming.Response.ResponseHeader = responseHeader;
            
            // With doNotBlockThread set, the finished request is handed to ScheduleIncomingRequest
            // instead of having OperationCompleted called on the current thread.
            if (doNotBlockThread)
            {
                ScheduleIncomingRequest(incoming);
            }
            else
            {
                incoming.OperationCompleted(incoming.Response, StatusCodes.Good);
            }
            
            // signal request completed.
            if (context.Session != null)
            {
                // The session is told the request finished only after the response has been handed
                // off. Contexts without a session skip this step.
                context.Session.RequestComplete(context);
            }
        }

        /// <summary>
        /// Error counterpart of OnAsyncRequestComplete. It translates the exception using the
        /// client's mask and locales, counts the rejection, and replaces any response on incoming
        /// with a ServiceFault that carries the status and diagnostics.
        /// </summary>
        protected virtual void OnAsyncRequestError(RequestContext context, IEndpointIncomingRequest incoming, bool doNotBlockThread, Exception e)
        {
            // trace the error.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("ERROR[{1}] {0} [{2}] {3}", context.RequestType, context.ClientHandle, e.GetType().Name, e.Message);
            }
            
            // get the status code to return.
            StatusCode statusCode = TranslateException(
                context.DiagnosticsMasks,
                context.PreferredLocales,
                e);
            
            // check for security error.
            lock (m_diagnostics)
            {
                // The lock on m_diagnostics makes these increments serial with the other users of
                // it. Every error adds to RejectedRequestsCount, and security errors also add to
                // SecurityRejectedRequestsCount.
                m_diagnostics.ServerDiagnosticsSummary.RejectedRequestsCount++;

                if (IsSecurityError(e))
                {
                    m_diagnostics.ServerDiagnosticsSummary.SecurityRejectedRequestsCount++;
                }
            }
            
            // create the response header.
            ResponseHeader responseHeader = new ResponseHeader();
            responseHeader.Timestamp = DateTime.UtcNow;
            responseHeader.RequestHandle = context.ClientHandle;
            responseHeader.ServiceResult = statusCode;
            responseHeader.ServiceDiagnostics = new DiagnosticInfo(statusCode, context.DiagnosticsMasks, true, context.DiagnosticsStrings);
            responseHeader.StringTable = new StringCollection(context.DiagnosticsStrings);
            
            // send the response.
            incoming.Response = new ServiceFault()
            {
                ResponseHeader = responseHeader
            };


            if (doNotBlockThread)
            {
                ScheduleIncomingRequest(incoming);
            }
            else
            {
                // Unlike the success path, OperationCompleted receives the translated status
                // rather than Good.
                incoming.OperationCompleted(incoming.Response, statusCode);
            }

            // signal request completed.
            if (context.Session != null)
            {
                context.Session.RequestComplete(context);
            }
        }

        /// <summary>
        /// Synchronous counterpart of OnAsyncRequestComplete. It only builds and returns the Good
        /// header and signals the session; the caller attaches the header and sends the response.
        /// </summary>
        protected virtual ResponseHeader OnRequestComplete(RequestContext context)
        {
            // trace the request.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("COMPLETE[{1}] {0}", context.RequestType, context.ClientHandle);
            }
            
            // create the response header.
            ResponseHeader responseHeader = new ResponseHeader();
            responseHeader.Timestamp = DateTime.UtcNow;
            responseHeader.RequestHandle = context.ClientHandle;
            responseHeader.ServiceResult = StatusCodes.Good;
            responseHeader.StringTable = new StringCollection(context.DiagnosticsStrings);
            
            // signal request completed.
            if (context.Session != null)
            {
                context.Session.RequestComplete(context);
            }

            return responseHeader;
        }

        /// <summary>
        /// Synchronous counterpart of OnAsyncRequestError. It translates the exception, counts the
        /// rejection and returns a header with the fault status and diagnostics; the caller builds
        /// and sends the response.
        /// </summary>
        protected virtual ResponseHeader OnRequestError(RequestContext context, Exception e)
        {
            // trace the error.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("ERROR[{1}] {0} [{2}] {3}", context.RequestType, context.ClientHandle, e.GetType().Name, e.Message);
            }
            
            // get the status code to return.
            StatusCode statusCode = TranslateException(
                context.DiagnosticsMasks,
                context.PreferredLocales,
                e);
            
            // check for security error.
            lock (m_diagnostics)
            {
                m_diagnostics.ServerDiagnosticsSummary.RejectedRequestsCount++;

                if (IsSecurityError(e))
                {
                    m_diagnostics.ServerDiagnosticsSummary.SecurityRejectedRequestsCount++;
                }
            }
            
            // create the response header.
            ResponseHeader responseHeader = new ResponseHeader();
            responseHeader.Timestamp = DateTime.UtcNow;
            responseHeader.RequestHandle = context.ClientHandle;
            responseHeader.ServiceResult = statusCode;
            responseHeader.ServiceDiagnostics = new DiagnosticInfo(statusCode, context.DiagnosticsMasks, true, context.DiagnosticsStrings);
            responseHeader.StringTable = new StringCollection(context.DiagnosticsStrings);
            
            // signal request completed.
            if (context.Session != null)
            {
                context.Session.RequestComplete(context);
            }

            return responseHeader;
        }
        
        /// <summary>
        /// Checks if the error is security error.
        /// </summary>
        /// <param name="e">The e.</param>
        private bool IsSecurityError(Exception e)
        {
            StatusException se = e as StatusException;

            if (se == null)
            {
                // Only a StatusException carries a code to classify, so any other exception never
                // counts as a security error.
                return false;
            }

            StatusCode statusCode = se.StatusCode;

            // The match uses CodeBits rather than the whole status value.
            switch (statusCode.CodeBits)
            {
                // Certificate validation failures on the certificate itself and on its issuer.
                case StatusCodes.BadCertificateInvalid:
                case StatusCodes.BadSecurityChecksFailed:
                case StatusCodes.BadCertificateTimeInvalid:
                case StatusCodes.BadCertificateIssuerTimeInvalid:
                case StatusCodes.BadCertificateHostNameInvalid:
                case StatusCodes.BadCertificateUriInvalid:
                case StatusCodes.BadCertificateUseNotAllowed:
                case StatusCodes.BadCertificateIssuerUseNotAllowed:
                case StatusCodes.BadCertificateUntrusted:
                case StatusCodes.BadCertificateRevocationUnknown:
                case StatusCodes.BadCertificateIssuerRevocationUnknown:
                case StatusCodes.BadCertificateRevoked:
                case StatusCodes.BadCertificateIssuerRevoked:

                // Failures of user access, the identity token, or the secure channel id.
                case StatusCodes.BadUserAccessDenied:
                case StatusCodes.BadIdentityTokenInvalid:
                case StatusCodes.BadIdentityTokenRejected:
                case StatusCodes.BadSecureChannelIdInvalid:

                // Security mode, policy and signature rejections, plus having no valid
                // certificates.
                case StatusCodes.BadSecurityModeRejected:
                case StatusCodes.BadSecurityPolicyRejected:
                case StatusCodes.BadUserSignatureInvalid:
                case StatusCodes.BadApplicationSignatureInvalid:
                case StatusCodes.BadNoValidCertificates:

                // Unknown channel tokens and unsupported identity changes are also counted as
                // security errors.
                case StatusCodes.BadSecureChannelTokenUnknown:
                case StatusCodes.BadIdentityChangeNotSupported:
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Private Methods
        
        /// <summary>
        /// Attempts to register with the discovery server persistently
        /// at a fixed interval.
        /// </summary>
        /// <param name="state"></param>
        private void OnRegisterServer(object state)
        {
			if(TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
			{
				// The exit trace in the finally block names Server.OnRegisterServer rather than
				// ServerManager.
				TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.OnRegisterServer");
			}

            EndpointDescription endpointDescription = null;

            // The URL is read once and then used for the profile, the GetEndpoints call, the
            // scheme check and the log messages.
            Uri url = m_settings.DiscoveryServerUrl;

            try
            {
                // disable the registration timer.
                if (m_registrationTimer != null)
                {
                    // The previous timer is disposed first. Each outcome below creates a new
                    // one-shot timer (period Timeout.Infinite), so one timer at most is pending
                    // after this run.
                    m_registrationTimer.Dispose();
                    m_registrationTimer = null;
                }
                
                // connect to discovery server.
                string profile = TransportProfiles.ChooseProfile(url);
                // The transport profile chosen from the URL is reused below to filter the
                // discovery server's endpoints.
                DiscoveryClient client = DiscoveryClient.Create(Application, null, url, profile, ThreadPool);
                
                using (client)
                {
                    // create request.
                    RequestHeader requestHeader = new RequestHeader();
                    requestHeader.Timestamp = DateTime.UtcNow;
                    requestHeader.ReturnDiagnostics = (uint)DiagnosticsMasks.None;

                    EndpointDescriptionCollection endpoints = null;

                    // Asks the discovery server for its endpoints at the same URL, passing two
                    // empty filter collections.
                    client.GetEndpoints(
                        requestHeader,
                        url.ToString(),
                        new StringCollection(),
                        new StringCollection(),
                        out endpoints);
                    
                    // find a compatible endpoint to determine the security mode used for registration.
                    foreach (EndpointDescription endpoint in endpoints)
                    {
                        if (endpoint.TransportProfileUri != profile)
                        {
                            // Only endpoints on the transport profile chosen for the URL can be
                            // reached by the client used here.
                            continue;
                        }

                        // check if no security required.
                        if (Application.ApplicationCertificate == null && endpoint.SecurityMode != MessageSecurityMode.None)
                        {
                            // A server without an application certificate can only use endpoints
                            // whose security mode is None.
                            continue;
                        }
                        
                        // check for compatible URL.
                        if (!endpoint.EndpointUrl.StartsWith(url.Scheme))
                        {
                            // The endpoint URL must begin with the configured URL's scheme, for
                            // example an opc.tcp URL needs an opc.tcp endpoint.
                            continue;
                        }
                        
                        // The strict comparison keeps the endpoint with the highest SecurityLevel,
                        // and the first one found when levels are equal.
                        if (endpointDescription == null || endpointDescription.SecurityLevel < endpoint.SecurityLevel)
                        {
                            endpointDescription = endpoint;
                        }
                    }

                    // no compatible endpoints are available.
                    if (endpointDescription == null)
                    {
                        TraceBase<TraceStackModuleInfo>.Warning("Cannot register with LDS because no suitable endpoint is available. Url={0}, UseSecurity={1}", url, Application.ApplicationCertificate != null);
                        // Retries after the full interval with null state, so a later failure
                        // starts the backoff again at 1000 ms.
                        m_registrationTimer = new Timer(
                            OnRegisterServer,
                            null,
                            m_settings.RegistrationInterval*1000,
                            Timeout.Infinite);
                        return;
                    }
                }

                // create the registration client.
                RegistrationClient registrationClient = RegistrationClient.Create(Application, endpointDescription, null, ThreadPool);

                // The registration client connects to the endpoint chosen above and is disposed
                // when the using block ends.
                using (registrationClient)
                {
                    // create request.
                    RequestHeader requestHeader = new RequestHeader();
                    requestHeader.Timestamp = DateTime.UtcNow;
                    requestHeader.ReturnDiagnostics = (uint)DiagnosticsMasks.None;

                    // use the description of the first endpoint.
                    ApplicationDescription description = null;

                    // Only the Server description of the first endpoint is used, and every field
                    // of the registration is taken from it.
                    foreach (EndpointDescription endpoint in Application.Endpoints)
                    {
                        description = endpoint.Server;
                        break;
                    }

                    RegisteredServer registration = new RegisteredServer()
                    {
                        ServerNames = new LocalizedTextCollection(new LocalizedText[] {
                            description.ApplicationName
                        }),
                        ServerType = description.ApplicationType,
                        ServerUri = description.ApplicationUri,
                        ProductUri = description.ProductUri,
                        GatewayServerUri = description.GatewayServerUri,
                        DiscoveryUrls = description.DiscoveryUrls,
                        IsOnline = true,
                        SemaphoreFilePath = null
                    };

                    // IsOnline is true, so the registration announces this server as available at
                    // the listed discovery URLs.
                    registrationClient.RegisterServer(
                        requestHeader,
                        registration);
                    
                    TraceBase<TraceStackModuleInfo>.Info("Registered with LDS. Re-registering in {1}s. Url={0}", url, m_settings.RegistrationInterval);

                    // After a successful registration the next one runs after RegistrationInterval
                    // seconds, again with null state.
                    m_registrationTimer = new Timer(
                        OnRegisterServer,
                        null,
                        m_settings.RegistrationInterval*1000,
                        Timeout.Infinite);
                }
            }
            catch (Exception e)
            {
                // The state carries the previous retry delay in milliseconds. A null state (first
                // failure) gives 1000, and each further failure doubles it up to
                // RegistrationInterval*1000; with an interval of 10 the delays are 1000, 2000,
                // 4000, 8000, 10000, 10000.
                int? delay = state as int?;

                if (delay == null)
                {
                    delay = 1000;
                }
                else
                {
                    delay *= 2;
                }

                delay = Math.Min(m_settings.RegistrationInterval*1000, delay.Value);

                TraceBase<TraceStackModuleInfo>.Warning(
                    e,
                    "Could not register with LDS. Re-registering in {1}s. Url={0}",
                    url,
                    delay.Value / 1000);

                // The delay is passed both as state and as due time, so the next failure can
                // double it.
                m_registrationTimer = new Timer(OnRegisterServer, delay.Value, delay.Value, Timeout.Infinite);
            }
            finally
            {
                if(TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= Server.OnRegisterServer");
                }
            }
        }
        
        /// <summary>
        /// Updates the diagnostic information.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="results">The results.</param>
        private DiagnosticInfoCollection UpdateDiagnostics(RequestContext context, IList<StatusCode> results)
        {
            // return null if diagnostics not requested.
            if ((context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) == 0)
            {
                // Returns null right away when the client did not ask for operation-level
                // diagnostics.
                return null;
            }

            DiagnosticInfoCollection diagnosticInfos = null;
                
            // check if any of the operations failed.
            bool hasErrors = false;

            // The scan stops at the first result that is not Good, since it only needs to know
            // whether any failed.
            for (int ii = 0; ii < results.Count; ii++)
            {
                if (results[ii] != StatusCodes.Good)
                {
                    hasErrors = true;
                    break;
                }
            }
                    
            // update the diagnostic info for an operation with an error.
            if (hasErrors)
            {
                diagnosticInfos = new DiagnosticInfoCollection();

                // The list runs parallel to results: [Good, BadX, Good] gives [null, info, null].
                // When all results are Good, null is returned instead of a list.
                for (int ii = 0; ii < results.Count; ii++)
                {
                    diagnosticInfos.Add(null);

                    if (results[ii] != StatusCodes.Good)
                    {
                        diagnosticInfos[ii] = CreateDiagnostics(context, results[ii]);
                    }
                }
            }

            return diagnosticInfos;
        }

		/// <summary>
		/// Returns the server and client handles of a subscription's monitored items, but only to
		/// the session that owns it. On any failure both out arrays stay null and the error comes
		/// back as a status instead of an exception.
		/// </summary>
		public StatusCode GetMonitoredItems(RequestContext context, ServerModel model, uint subscriptionId, out uint[] serverHandles, out uint[] clientHandles)
		{
			serverHandles = null;
			clientHandles = null;

			try
			{
				// Exceptions thrown by the lookup are caught below and returned as a StatusCode.
				Subscription subscription = this.SubscriptionManager.GetSubscription(context, subscriptionId);

				if (subscription.SessionId != context.SessionId)
				{
					// A subscription held by another session is refused with BadUserAccessDenied,
					// and its handles are not read.
					return new StatusCode(StatusCodes.BadUserAccessDenied, "Only the owner of the subscription can call this method.");
				}

				// Both handle arrays are filled by the subscription itself.
				subscription.GetMonitoredItems(out serverHandles, out clientHandles);
				return StatusCodes.Good;
			}
			catch (Exception e)
			{
				return new StatusCode(e);
			}
		}

		#endregion
	}
}
