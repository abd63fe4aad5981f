/*
 * Carries out four address-space change requests: adding nodes, deleting nodes, adding references
 * and deleting references. Each method follows the same steps. It writes an entry trace and
 * rejects an empty or oversized batch before any context exists. It then calls ValidateRequest to
 * get a RequestContext and hands each item to RootNodeManager, catching failures per item so that
 * one bad item never aborts the batch. Finally it builds parallel diagnostics and finishes through
 * OnRequestComplete, or through OnRequestError if the batch as a whole fails. The methods share
 * m_sessionLimits for the batch size limit, NamespaceUris for resolving absolute ids, and
 * RootNodeManager, which performs the real change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaServer.Model;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The default implementation of the Server service set.
    /// </summary>
    public partial class ServerManager :
        SessionServerBase,
        IServerMethods,
        IServerConfigurationMethods,
        ITraceObjectMethods
    {
        #region IServerMethods Members

        #region AddNodes

        /// <summary>
        /// Adds one or more nodes to the AddressSpace of the Server.
        /// </summary>
        public override ResponseHeader AddNodes(
           RequestHeader requestHeader,
           AddNodesItemCollection nodesToAdd,
           out AddNodesResultCollection results,
           out DiagnosticInfoCollection diagnosticInfos)
        {
            // Out parameters must be assigned before any exception can leave the method, so both
            // start as null and stay null if a request-level check throws.
            results = null;
            diagnosticInfos = null;

            #region Receive Request

            // Exit tracing happens only in the finally block of the later try, so when one of the
            // two checks below throws, the entry line is written but no matching exit line is.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.AddNodes");
            }

            // These checks run before ValidateRequest, so their StatusException reaches the caller
            // directly instead of passing through OnRequestError with a context.
            if (nodesToAdd == null || nodesToAdd.Count == 0)
            {
                throw new StatusException(StatusCodes.BadNothingToDo);
            }

            // The whole batch is rejected, with no item processed, when it exceeds the session
            // limit; for example, with a limit of 1000, a request of 1001 items fails with
            // BadTooManyOperations.
            if (nodesToAdd.Count > m_sessionLimits.MaxNodesPerNodeManagement)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            // The id lists are built only inside this guard, so the LINQ projection and Distinct
            // cost nothing when interface tracing is off.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToAdd.Count={0}", nodesToAdd.Count);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // Distinct reduces the trace to unique parent ids; for example, five items
                    // under the same parent log a single id, wrapped in a Variant for formatting.
                    List<ExpandedNodeId> parentNodeIds = new List<ExpandedNodeId>(
                        nodesToAdd.Select(i => i.ParentNodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("ParentNodeIds={0}", new Variant(parentNodeIds));
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    List<ExpandedNodeId> requestedNewNodeIds = new List<ExpandedNodeId>(
                        nodesToAdd.Select(i => i.RequestedNewNodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedNewNodeIds={0}", new Variant(requestedNewNodeIds));
                }
            }
            #endregion

            // validate request.
            RequestContext context = ValidateRequest(
               requestHeader,
               null,
               ServiceType.AddNodes);

            // From here on, any exception that escapes the per-item handling becomes an error
            // response through OnRequestError instead of propagating to the caller.
            try
            {
                if (nodesToAdd == null || nodesToAdd.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // Results are appended in request order, one per item, so results[i] always
                // answers nodesToAdd[i]; every branch in the loop below adds exactly one entry
                // before moving on.
                results = new AddNodesResultCollection(nodesToAdd.Count);

                // add the nodes to the server.
                foreach (AddNodesItem itemToAdd in nodesToAdd)
                {
                    #region Initialize Response

                    // Catching per item means a throw from id conversion, attribute extraction or
                    // the node manager marks only this item as failed, and the rest of the batch
                    // keeps going.
                    try
                    {
                        // A parent id is mandatory, so a null parent fails the item with
                        // BadParentNodeIdInvalid without contacting the node manager.
                        if (NodeId.IsNull(itemToAdd.ParentNodeId))
                        {
                            results.Add(new AddNodesResult { StatusCode = StatusCodes.BadParentNodeIdInvalid });
                            continue;
                        }

                        // An absolute parent id carries a namespace URI instead of an index; if
                        // that URI is not in the server's NamespaceUris table, it cannot be mapped
                        // to a local NodeId, so the item is rejected here.
                        if (itemToAdd.ParentNodeId.IsAbsolute)
                        {
                            if (NamespaceUris.IndexOf(itemToAdd.ParentNodeId.NamespaceUri) < 0)
                            {
                                results.Add(new AddNodesResult { StatusCode = StatusCodes.BadParentNodeIdInvalid });
                                continue;
                            }
                        }

                        // The type definition is optional, so only a non-null absolute one is
                        // checked, and an unknown namespace URI gives BadTypeDefinitionInvalid.
                        if (!NodeId.IsNull(itemToAdd.TypeDefinition) && itemToAdd.TypeDefinition.IsAbsolute)
                        {
                            if (NamespaceUris.IndexOf(itemToAdd.TypeDefinition.NamespaceUri) < 0)
                            {
                                results.Add(new AddNodesResult { StatusCode = StatusCodes.BadTypeDefinitionInvalid });
                                continue;
                            }
                        }

                        // A null requestedNodeId is passed to the node manager when the client
                        // asked for no specific id.
                        NodeId requestedNodeId = null;

                        if (!NodeId.IsNull(itemToAdd.RequestedNewNodeId))
                        {
                            // A requested id in an unknown namespace does not fail the item; it is
                            // dropped, and the node is still added with no requested id. A known
                            // or relative id is converted through NamespaceUris.
                            if (itemToAdd.RequestedNewNodeId.IsAbsolute && NamespaceUris.IndexOf(itemToAdd.RequestedNewNodeId.NamespaceUri) < 0)
                            {
                                requestedNodeId = null;
                            }
                            else
                            {
                                requestedNodeId = itemToAdd.RequestedNewNodeId.ToNodeId(NamespaceUris);
                            }
                        }

                        // Absolute ids are converted to local NodeIds with the namespace table,
                        // and the attributes are unwrapped from the ExtensionObject as
                        // NodeAttributes. Every node added through this service is flagged
                        // Persistent.
                        AddNodeSettings settings = new AddNodeSettings
                        {
                            ParentNodeId = itemToAdd.ParentNodeId.ToNodeId(NamespaceUris),
                            ReferenceTypeId = itemToAdd.ReferenceTypeId,
                            RequestedNodeId = requestedNodeId,
                            BrowseName = itemToAdd.BrowseName,
                            TypeDefinitionId = itemToAdd.TypeDefinition.ToNodeId(NamespaceUris),
                            Attributes = ExtensionObject.GetObject<NodeAttributes>(itemToAdd.NodeAttributes),
                            Persistent = true
                        };

                        // RootNodeManager.AddNode returns the per-item status and sets addedNodeId
                        // through its out parameter; both are copied into this item's result.
                        NodeId addedNodeId = null;

                        // add the node.
                        StatusCode statusCode = RootNodeManager.AddNode(
                           context,
                           settings,
                           out addedNodeId);

                        // The node manager's status is recorded as returned, including a bad
                        // status, so a rejected node shows its reason here instead of throwing.
                        results.Add(new AddNodesResult
                        {
                            StatusCode = statusCode,
                            AddedNodeId = addedNodeId
                        });
                    }
                    // handle service faults (return an appropriate status code).
                    catch (Exception e)
                    {
                        // The exception is turned into a StatusCode for this slot; the result
                        // carries no AddedNodeId, so the client sees the failure at the matching
                        // index.
                        results.Add(new AddNodesResult
                        {
                            StatusCode = new StatusCode(e)
                        });
                    }
                    #endregion
                }

                #region Create Response

                // The scan stops at the first non-Good result, because one is enough to decide
                // that diagnostics may be needed.
                bool errorsFound = false;

                for (int ii = 0; ii < results.Count; ii++)
                {
                    if (results[ii].StatusCode != StatusCodes.Good)
                    {
                        errorsFound = true;
                        break;
                    }
                }

                if (errorsFound)
                {
                    // Diagnostics are built only when the client's DiagnosticsMasks asks for at
                    // least one service-level field. Otherwise, or when all results are Good,
                    // diagnosticInfos stays null.
                    if ((context.DiagnosticsMasks &
                      (DiagnosticsMasks.ServiceSymbolicId |
                       DiagnosticsMasks.ServiceLocalizedText |
                       DiagnosticsMasks.ServiceAdditionalInfo |
                       DiagnosticsMasks.ServiceInnerStatusCode |
                       DiagnosticsMasks.ServiceInnerDiagnostics)) != 0)
                    {
                        // The list is kept parallel to results, with null for Good entries; for
                        // example, results [Good, BadParentNodeIdInvalid, Good] give [null,
                        // diagnostic, null].
                        diagnosticInfos = new DiagnosticInfoCollection();

                        for (int ii = 0; ii < results.Count; ii++)
                        {
                            diagnosticInfos.Add(null);

                            if (results[ii].StatusCode != StatusCodes.Good)
                            {
                                diagnosticInfos[ii] = CreateDiagnostics(context, results[ii].StatusCode);
                            }
                        }
                    }
                }

                // Per-item failures still yield a normal response here; only an exception outside
                // the item loop reaches OnRequestError.
                return OnRequestComplete(context);

                #endregion
            }
            catch (Exception e)
            {
                // OnRequestError turns a request-level failure, such as the repeated empty-batch
                // check, into the returned response header using the validated context.
                return OnRequestError(context, e);
            }
            finally
            {
                // Runs on success and on error after validation, closing the entry trace written
                // at the start of the method.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.AddNodes");
                }
            }
        }
        #endregion

        #region DeleteNodes

        /// <summary>
        /// Delete one or more nodes from the AddressSpace.
        /// </summary>
        public override ResponseHeader DeleteNodes(
           RequestHeader requestHeader,
           DeleteNodesItemCollection nodesToDelete,
           out StatusCodeCollection results,
           out DiagnosticInfoCollection diagnosticInfos)
        {
            // DeleteNodes uses the same request pattern as AddNodes, but each result is a bare
            // StatusCode and diagnostics are built by UpdateDiagnostics.
            results = null;
            diagnosticInfos = null;

            #region Receive Request

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.DeleteNodes");
            }

            // An empty or missing batch throws BadNothingToDo to the caller before any request
            // context is created.
            if (nodesToDelete == null || nodesToDelete.Count == 0)
            {
                throw new StatusException(StatusCodes.BadNothingToDo);
            }

            // The same MaxNodesPerNodeManagement limit covers deletions, so an oversized batch
            // fails as a whole before any node is removed.
            if (nodesToDelete.Count > m_sessionLimits.MaxNodesPerNodeManagement)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToDelete.Count={0}", nodesToDelete.Count);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    List<NodeId> nodeIds = new List<NodeId>(
                        nodesToDelete.Select(i => i.NodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant(nodeIds));
                }
            }
            #endregion

            // validate request.
            RequestContext context = ValidateRequest(
               requestHeader,
               null,
               ServiceType.DeleteNodes);

            try
            {
                if (nodesToDelete == null || nodesToDelete.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // One StatusCode is appended per item, in request order, so each index of results
                // matches the same index of nodesToDelete.
                results = new StatusCodeCollection(nodesToDelete.Count);

                // delete the nodes from the server.
                foreach (DeleteNodesItem itemToDelete in nodesToDelete)
                {
                    #region Initialize Response

                    // No null check is made on NodeId here; the id and the DeleteTargetReferences
                    // flag go straight to RootNodeManager.DeleteNode, and any exception it throws
                    // is caught below as this item's status.
                    try
                    {
                        // delete the node.
                        StatusCode statusCode = RootNodeManager.DeleteNode(
                           context,
                           itemToDelete.NodeId,
                           itemToDelete.DeleteTargetReferences);

                        results.Add(statusCode);
                    }
                    // handle service faults (return an appropriate status code).
                    catch (Exception e)
                    {
                        results.Add(new StatusCode(e));
                    }
                    #endregion
                }

                #region Create Response

                // UpdateDiagnostics builds the diagnostics from the context's masks and the status
                // list, so the per-index pairing of results carries over into diagnosticInfos.
                diagnosticInfos = UpdateDiagnostics(context, results);

                return OnRequestComplete(context);

                #endregion
            }
            catch (Exception e)
            {
                // Reached only for failures outside the per-item try, such as the empty-batch
                // check inside this try.
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.DeleteNodes");
                }
            }
        }
        #endregion

        #region AddReferences

        /// <summary>
        /// Creates a new reference in the AddressSpace.
        /// </summary>
        public override ResponseHeader AddReferences(
           RequestHeader requestHeader,
           AddReferencesItemCollection referencesToAdd,
           out StatusCodeCollection results,
           out DiagnosticInfoCollection diagnosticInfos)
        {
            results = null;
            diagnosticInfos = null;

            #region Receive Request

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.AddReferences");
            }

            if (referencesToAdd == null || referencesToAdd.Count == 0)
            {
                throw new StatusException(StatusCodes.BadNothingToDo);
            }

            if (referencesToAdd.Count > m_sessionLimits.MaxNodesPerNodeManagement)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("ReferencesToAdd.Count={0}", referencesToAdd.Count);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    List<NodeId> sourceNodeIds = new List<NodeId>(
                        referencesToAdd.Select(i => i.SourceNodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("SourceNodeIds={0}", new Variant(sourceNodeIds));
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    List<ExpandedNodeId> targetNodeIds = new List<ExpandedNodeId>(
                        referencesToAdd.Select(i => i.TargetNodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("TargetNodeIds={0}", new Variant(targetNodeIds));
                }
            }
            #endregion

            // validate request.
            RequestContext context = ValidateRequest(
               requestHeader,
               null,
               ServiceType.AddReferences);

            try
            {
                if (referencesToAdd == null || referencesToAdd.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // References are validated and added one at a time, with results kept in request
                // order.
                results = new StatusCodeCollection(referencesToAdd.Count);

                // add the references to the server.
                foreach (AddReferencesItem referenceToAdd in referencesToAdd)
                {
                    #region Initialize Response

                    try
                    {
                        // Each of the three ids is required; the first null one fixes the item's
                        // status code, and the later checks are skipped through continue.
                        if (NodeId.IsNull(referenceToAdd.SourceNodeId))
                        {
                            results.Add(StatusCodes.BadSourceNodeIdInvalid);
                            continue;
                        }

                        if (NodeId.IsNull(referenceToAdd.ReferenceTypeId))
                        {
                            results.Add(StatusCodes.BadReferenceTypeIdInvalid);
                            continue;
                        }

                        // After these checks, the call below passes the negation of IsForward, so
                        // a forward reference is passed as false and an inverse one as true. The
                        // final argument is always false for references added through this
                        // service.
                        if (NodeId.IsNull(referenceToAdd.TargetNodeId))
                        {
                            results.Add(StatusCodes.BadTargetNodeIdInvalid);
                            continue;
                        }

                        // add the reference
                        StatusCode statusCode = RootNodeManager.AddReference(
                           context,
                           referenceToAdd.SourceNodeId,
                           referenceToAdd.ReferenceTypeId,
                           !referenceToAdd.IsForward,
                           referenceToAdd.TargetNodeId,
                           false);

                        // A bad status from the node manager is stored as this item's result, like
                        // any other per-item outcome.
                        results.Add(statusCode);
                    }
                    // handle service faults (return an appropriate status code).
                    catch (Exception e)
                    {
                        results.Add(new StatusCode(e));
                    }
                    #endregion
                }

                #region Create Response

                // Per-item diagnostics are derived from the status list and the client's requested
                // masks.
                diagnosticInfos = UpdateDiagnostics(context, results);

                return OnRequestComplete(context);

                #endregion
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.AddReferences");
                }
            }
        }
        #endregion

        #region DeleteReferences

        /// <summary>
        /// Deletes one or more references from the AddressSpace.
        /// </summary>
        public override ResponseHeader DeleteReferences(
           RequestHeader requestHeader,
           DeleteReferencesItemCollection referencesToDelete,
           out StatusCodeCollection results,
           out DiagnosticInfoCollection diagnosticInfos)
        {
            results = null;
            diagnosticInfos = null;

            #region Receive Request

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.DeleteReferences");
            }

            if (referencesToDelete == null || referencesToDelete.Count == 0)
            {
                throw new StatusException(StatusCodes.BadNothingToDo);
            }

            if (referencesToDelete.Count > m_sessionLimits.MaxNodesPerNodeManagement)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToDelete.Count={0}", referencesToDelete.Count);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    List<NodeId> sourceNodeIds = new List<NodeId>(
                        referencesToDelete.Select(i => i.SourceNodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("SourceNodeIds={0}", new Variant(sourceNodeIds));
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    List<ExpandedNodeId> targetNodeIds = new List<ExpandedNodeId>(
                        referencesToDelete.Select(i => i.TargetNodeId).Distinct());

                    TraceBase<TraceServerModuleInfo>.InterfaceCall("TargetNodeIds={0}", new Variant(targetNodeIds));
                }
            }
            #endregion

            // validate request.
            RequestContext context = ValidateRequest(
               requestHeader,
               null,
               ServiceType.DeleteReferences);

            try
            {
                if (referencesToDelete == null || referencesToDelete.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // Deletion mirrors AddReferences: the same three required ids and the same
                // direction inversion, one status per item in request order.
                results = new StatusCodeCollection(referencesToDelete.Count);

                // delete the references from the server.
                foreach (DeleteReferencesItem referenceToDelete in referencesToDelete)
                {
                    #region Initialize Response

                    try
                    {
                        // A null source, reference type or target id fails only this item, with
                        // the matching Bad…Invalid code, and the node manager is never called for
                        // it.
                        if (NodeId.IsNull(referenceToDelete.SourceNodeId))
                        {
                            results.Add(StatusCodes.BadSourceNodeIdInvalid);
                            continue;
                        }

                        if (NodeId.IsNull(referenceToDelete.ReferenceTypeId))
                        {
                            results.Add(StatusCodes.BadReferenceTypeIdInvalid);
                            continue;
                        }

                        if (NodeId.IsNull(referenceToDelete.TargetNodeId))
                        {
                            results.Add(StatusCodes.BadTargetNodeIdInvalid);
                            continue;
                        }

                        // delete the reference.
                        StatusCode statusCode = RootNodeManager.DeleteReference(
                           context,
                           referenceToDelete.SourceNodeId,
                           referenceToDelete.ReferenceTypeId,
                           !referenceToDelete.IsForward,
                           referenceToDelete.TargetNodeId,
                           referenceToDelete.DeleteBidirectional);

                        // Unlike AddReferences, the last argument comes from the client's
                        // DeleteBidirectional flag instead of a fixed false.
                        results.Add(statusCode);
                    }
                    // handle service faults (return an appropriate status code).
                    catch (Exception e)
                    {
                        results.Add(new StatusCode(e));
                    }
                    #endregion
                }

                #region Create Response

                // Diagnostics line up with results by index, as in the other status-list services.
                diagnosticInfos = UpdateDiagnostics(context, results);

                return OnRequestComplete(context);

                #endregion
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.DeleteReferences");
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns a query handle for the specified query view.
        /// </summary>
        protected virtual StatusCode GetQueryHandle(RequestContext context, ViewHandle viewHandle, out QueryHandle handle)
        {
            handle = null;
            return StatusCodes.BadNotImplemented;
        }
        #endregion
    }
}
