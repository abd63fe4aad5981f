using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A node manager for data driven servers.
    /// </summary>
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Protected Members

        /// <summary>
        /// Called when a read request arrives.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="indexRange">The index range for the value attribute.</param>
        /// <param name="dataEncoding">The data encoding for the value attribute.</param>
        /// <returns></returns>
        protected virtual DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData) TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.Read(NodeId={0},AttributeId={1})", nodeHandle.NodeId, nodeHandle.AttributeId);

            try
            {
                if (nodeHandle.Type == NodeHandleType.Internal)
                {
                    return ReadInMemoryNode(context, nodeHandle, indexRange, dataEncoding);
                }

                if (nodeHandle.Type == NodeHandleType.InternalPolled)
                {
                    return ReadMappedNode(context, nodeHandle, indexRange, dataEncoding);
                }

                return null;
            }
            catch (Exception e)
            {
                return new DataValue(new StatusCode(e));
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.Read()");
            }
        }

        /// <summary>
        /// Called by the framework to read the values of a transaction.
        /// </summary>
        /// <param name="context">The context to use.</param>
        /// <param name="transaction">The transaction to complete.</param>
        /// <param name="operationHandles">The operation handles.</param>
        /// <param name="settings">The list of request objects.</param>
        /// <remarks>
        /// Reports every operation as unknown unless overridden.
        /// </remarks>
        protected virtual void Read(RequestContext context, TransactionHandle transaction, IList<NodeAttributeOperationHandle> operationHandles, IList<ReadValueId> settings)
        {
            // read must be overridden by subclasses.
            DataTransactionHandle dataTransaction = (DataTransactionHandle)transaction;

            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                // return completion result.
                ReadCompleteEventHandler callback = (ReadCompleteEventHandler)transaction.Callback;

                callback(
                    dataTransaction.NodeHandles[ii],
                    dataTransaction.CallbackData,
                    new DataValue() { StatusCode = StatusCodes.BadNodeIdUnknown },
                    false);
            }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Reads the value from an in-memory node.
        /// </summary>
        private DataValue ReadInMemoryNode(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            // lookup in-memory node.
            Node node = nodeHandle.UserData as Node;

            if (node == null)
            {
                return new DataValue(StatusCodes.BadNodeIdUnknown);
            }

            // check if the attribute is valid for the class.
            if (!Attributes.IsValid(node.NodeClass, nodeHandle.AttributeId))
            {
                return new DataValue(StatusCodes.BadAttributeIdInvalid);
            }

            // check access.
            if (nodeHandle.AttributeId == Attributes.Value)
            {
                VariableNode variable = node as VariableNode;

                if (variable != null)
                {
                    // check security mode
                    if ((variable.AccessLevel & AccessLevels.CurrentRead) == 0)
                    {
                        return new DataValue(StatusCodes.BadNotReadable);
                    }

                    // Reads made under the server's default context skip the per-user check, so
                    // internal reads always see the value whenever the node's AccessLevel allows
                    // it.
                    if (context != Server.DefaultRequestContext)
                    {
                        if (nodeHandle.UserAccessManager != null && !nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.Read))
                        {
                            return new DataValue(StatusCodes.BadUserAccessDenied);
                        }
                    }
                }
            }
            else if (!DisableAttributeReadAccessCheck)
            {
                // Non-value attributes are checked against ReadAttribute rather than Read, and the
                // whole check can be turned off with DisableAttributeReadAccessCheck.
                if (context != Server.DefaultRequestContext)
                {
                    if (nodeHandle.UserAccessManager != null && !nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.ReadAttribute))
                    {
                        return new DataValue(StatusCodes.BadUserAccessDenied);
                    }
                }
            }

            // update the user access level if it was requested.
            byte accessLevel = 0;

            if (nodeHandle.AttributeId == Attributes.UserAccessLevel)
            {
                // Computed before the lock is taken, because the lookup goes through GetNodeHandle
                // and the access managers and does not need m_lock.
                accessLevel = GetUserAccessLevel(context, nodeHandle.NodeId);
            }

            // update any data monitored items.
            InMemoryNodeReadStarted(context, nodeHandle, node);

            // read attribute value.
            lock (m_lock)
            {
                Variant value;

                StatusCode error = node.Read(context.PreferredLocales, nodeHandle.AttributeId, out value);

                if (StatusCode.IsBad(error))
                {
                    return new DataValue(error);
                }

                // adjust value based on index range and encoding.
                if (nodeHandle.AttributeId == Attributes.UserAccessLevel)
                {
                    // UserAccessLevel is the node's stored AccessLevel masked by what this user
                    // may do, so the result never grants a right the node itself lacks. For
                    // example, a stored 0x03 masked with a user level of 0x01 gives 0x01.
                    value = (byte)(value.ToByte() & accessLevel);
                }
                else if (nodeHandle.AttributeId == Attributes.UserExecutable)
                {
                    MethodNode method = node as MethodNode;

                    // update permissions.
                    bool executable = value.ToBoolean() && method != null && method.Executable;

                    // UserExecutable is true only if the stored flag, the method's Executable flag
                    // and the call permission for the session's scopes and security mode are all
                    // true. When Permissions is null, the first two decide.
                    if (executable && method.Permissions != null)
                    {
                        executable = method.Permissions.HasAccess(PermissionType.Call, context.ScopeIds, context.SecurityMode);
                    }

                    value = executable;
                }

                DataValue dv = null;

                if (nodeHandle.AttributeId == Attributes.Value)
                {
                    DateTime timestamp = DateTime.UtcNow;
                    StatusCode statusCode = StatusCodes.Good;

                    VariableNode variable = node as VariableNode;

                    if (variable != null)
                    {
                        statusCode = variable.StatusCode;

                        // DateTime.MinValue means no timestamp was ever written, so the read time
                        // is used as the source timestamp.
                        if (variable.Timestamp != DateTime.MinValue)
                        {
                            timestamp = variable.Timestamp;
                        }
                    }

                    // A scalar value-type variable with no value yet gets its type's default
                    // value, so it is not reported as null. Arrays, non-value types and nodes
                    // whose type cannot be resolved stay null.
                    if (value.IsNull)
                    {
                        TypeInfo typeInfo = null;

                        if (variable != null)
                        {
                            typeInfo = new TypeInfo(TypeUtils.GetBuiltInType(variable.DataType, m_server.TypeManager), variable.ValueRank);
                        }
                        else
                        {
                            VariableTypeNode variableType = node as VariableTypeNode;

                            if (variableType != null)
                            {
                                typeInfo = new TypeInfo(TypeUtils.GetBuiltInType(variableType.DataType, m_server.TypeManager), variableType.ValueRank);
                            }
                        }

                        if (typeInfo != null && TypeUtils.IsValueType(typeInfo.BuiltInType) && typeInfo.ValueRank == ValueRanks.Scalar)
                        {
                            value = new Variant(TypeUtils.GetDefaultValue(typeInfo.BuiltInType), typeInfo);
                        }
                    }

                    dv = new DataValue(value)
                    {
                        StatusCode = statusCode,
                        SourceTimestamp = timestamp
                    };
                }

                if (dv == null)
                {
                    dv = new DataValue(value);
                }

                // apply the index range.
                if (!String.IsNullOrEmpty(indexRange) || !QualifiedName.IsNull(dataEncoding))
                {
                    dv = ApplyIndexRangeAndEncoding(nodeHandle, dv, indexRange, dataEncoding);
                }

                dv = Translate(context, dv);

                return dv;
            }
        }

        /// <summary>
        /// Translates any localized text in the value based on the current locale.
        /// </summary>
        protected virtual DataValue Translate(RequestContext context, DataValue dv)
        {
            // Only scalars and one-dimensional arrays of LocalizedText are translated. Matrices
            // and other types are returned unchanged.
            if (dv.WrappedValue.DataType == BuiltInType.LocalizedText)
            {
                if (dv.WrappedValue.ValueRank < 0)
                {
                    LocalizedText text = dv.Value as LocalizedText;

                    if (text != null)
                    {
                        dv.WrappedValue = Server.ResourceManager.Translate(context.PreferredLocales, text);
                    }
                }
                else if (dv.WrappedValue.ValueRank == ValueRanks.OneDimension)
                {
                    LocalizedText[] texts = dv.Value as LocalizedText[];

                    if (texts != null)
                    {
                        LocalizedText[] translations = new LocalizedText[texts.Length];

                        for (int ii = 0; ii < texts.Length; ii++)
                        {
                            translations[ii] = Server.ResourceManager.Translate(context.PreferredLocales, texts[ii]);
                        }

                        dv.WrappedValue = translations;
                    }
                }
            }

            return dv;
        }

        /// <summary>
        /// Determines what operations the user supports.
        /// </summary>
        /// <param name="context">The context of the request being processed.</param>
        /// <param name="nodeId">The node id.</param>
        /// <returns>The access level.</returns>
        protected byte GetUserAccessLevel(RequestContext context, NodeId nodeId)
        {
            byte accessLevel = 0;

            // look up the node in the node table.
            NodeAttributeHandle nodeHandle = null;
            StatusCode error = GetNodeHandle(context, nodeId, Attributes.Value, out nodeHandle);

            if (StatusCode.IsGood(error))
            {
                if (nodeHandle.UserAccessManager != null)
                {
                    if (nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.Read))
                    {
                        accessLevel |= AccessLevels.CurrentRead;
                    }

                    if (nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.Write))
                    {
                        accessLevel |= AccessLevels.CurrentWrite;
                        // timestamp write.
                        accessLevel |= 64;
                        // status write.
                        accessLevel |= 32;
                    }
                }
                else
                {
                    accessLevel |= AccessLevels.CurrentRead;
                    accessLevel |= AccessLevels.CurrentWrite;
                    // timestamp write.
                    accessLevel |= 64;
                    // status write.
                    accessLevel |= 32;
                }
            }

            // check if the node is archived.
            HistoryDataHandle dataHandle = null;
            // History rights are added whenever a history handle exists, even if the value lookup
            // above failed. The result is 0 when neither exists.
            error = GetHistoryDataHandle(context, nodeId, out dataHandle);

            if (StatusCode.IsGood(error))
            {
                if (dataHandle.UserAccessManager != null)
                {
                    if (dataHandle.UserAccessManager.HasAccess(context, dataHandle, UserAccessMask.ReadDataHistory))
                    {
                        accessLevel |= AccessLevels.HistoryRead;
                    }

                    // Any one of update, delete or insert history rights is enough to grant
                    // HistoryWrite.
                    if (dataHandle.UserAccessManager.HasAccess(context, dataHandle, UserAccessMask.UpdateDataHistory) ||
                        dataHandle.UserAccessManager.HasAccess(context, dataHandle, UserAccessMask.DeleteDataHistory) ||
                        dataHandle.UserAccessManager.HasAccess(context, dataHandle, UserAccessMask.InsertDataHistory))
                    {
                        accessLevel |= AccessLevels.HistoryWrite;
                    }
                }
            }

            return accessLevel;
        }

        /// <summary>
        /// Reads the value from a mapped node.
        /// </summary>
        private DataValue ReadMappedNode(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            // lookup mapped node.
            MappedNode node = nodeHandle.UserData as MappedNode;

            if (node == null)
            {
                return new DataValue(StatusCodes.BadNodeIdUnknown);
            }

            // check the access to the node.
            if (nodeHandle.UserAccessManager != null && !nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.Read))
            {
                return new DataValue(StatusCodes.BadUserAccessDenied);
            }

            DataValue dv = null;

            // read the current value - ensure that not reads occur while value is being updated.
            lock (node.Lock)
            {
                // A bad mapping status is returned on its own, without the mapper being asked for
                // a value.
                if (StatusCode.IsBad(node.Mapping.StatusCode))
                {
                    return new DataValue(node.Mapping.StatusCode);
                }

                dv = node.Mapper.GetValue(context, node.Mapping);
            }

            // apply the index range.
            if (!String.IsNullOrEmpty(indexRange) || !QualifiedName.IsNull(dataEncoding))
            {
                dv = ApplyIndexRangeAndEncoding(nodeHandle, dv, indexRange, dataEncoding);
            }

            dv = Translate(context, dv);

            return dv;
        }

        /// <summary>
        /// Applies the index range and data encoding to a value for an attributeId.
        /// </summary>
        /// <param name="handle">The node handle.</param>
        /// <param name="input">The input value.</param>
        /// <param name="indexRange">The value index range.</param>
        /// <param name="dataEncoding">The data encoding.</param>
        /// <returns></returns>
        protected DataValue ApplyIndexRangeAndEncoding(NodeAttributeHandle handle, DataValue input, string indexRange, QualifiedName dataEncoding)
        {
            if (String.IsNullOrEmpty(indexRange) && QualifiedName.IsNull(dataEncoding))
            {
                return input;
            }

            // A range or an encoding on any other attribute is rejected. BadIndexRangeInvalid
            // takes precedence when both are given.
            if (handle.AttributeId != Attributes.Value)
            {
                if (!String.IsNullOrEmpty(indexRange))
                {
                    return new DataValue(StatusCodes.BadIndexRangeInvalid);
                }

                // data encodings are only supported for the Value attribute.
                return new DataValue(StatusCodes.BadDataEncodingInvalid);
            }

            return ApplyIndexRangeAndEncoding(input, indexRange, dataEncoding);
        }

        /// <summary>
        /// Applies the index range and data encoding to a value.
        /// </summary>
        protected DataValue ApplyIndexRangeAndEncoding(DataValue input, string indexRange, QualifiedName dataEncoding)
        {
            if (String.IsNullOrEmpty(indexRange) && QualifiedName.IsNull(dataEncoding))
            {
                return input;
            }

            // apply the index range.
            if (!String.IsNullOrEmpty(indexRange))
            {
                try
                {
                    NumericRange range = NumericRange.Parse(indexRange);

                    // read value at the specified range.
                    object value = input.Value;

                    StatusCode error = range.ApplyRange(ref value);

                    if (StatusCode.IsBad(error))
                    {
                        return new DataValue(error);
                    }

                    // update type info to indicate that the data now contains an array.
                    input.WrappedValue = new Variant(value, input.WrappedValue.TypeInfo);
                }
                catch (Exception e)
                {
                    return new DataValue(new StatusCode(e));
                }
            }

            // apply the data encoding.
            if (!QualifiedName.IsNull(dataEncoding))
            {
                return ApplyDataEncoding(input, dataEncoding);
            }

            return input;
        }

        /// <summary>
        /// Applies the data encoding to a value.
        /// </summary>
        /// <remarks>
        /// This method must be overridden to support custom data encodings.
        /// </remarks>
        protected virtual DataValue ApplyDataEncoding(DataValue input, QualifiedName dataEncoding)
        {
            object value = input.Value;

            StatusCode error = EncodeableObject.ApplyDataEncoding(Server.MessageContext, dataEncoding, ref value);

            if (StatusCode.IsBad(error))
            {
                return new DataValue(error);
            }

            input.WrappedValue = new Variant(value, input.WrappedValue.TypeInfo);

            return input;
        }

        /// <summary>
        /// Calls Write().
        /// </summary>
        protected virtual void FinishWriteTransaction(TransactionHandle transaction)
        {
            DataTransactionHandle dataTransaction = transaction as DataTransactionHandle;
            Write(transaction.Context, transaction, dataTransaction.NodeHandles, dataTransaction.GetList<WriteValue>());
        }

        /// <summary>
        /// Called when a write request arrives.
        /// </summary>
        protected virtual StatusCode? Write(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            // check if the attribute is valid for the class.
            NodeClass nodeClass = Server.InternalClient.ReadAttribute<NodeClass>(Server.DefaultRequestContext, nodeHandle.NodeId, Attributes.NodeClass, NodeClass.Unspecified);

            if (!Attributes.IsValid(nodeClass, nodeHandle.AttributeId))
            {
                return StatusCodes.BadAttributeIdInvalid;
            }

            // check if writeable.
            if (!NodeId.IsNull(context.SessionId))
            {
                // check value attribute.
                if (nodeHandle.AttributeId == Attributes.Value)
                {
                    // check if value is writeable.
                    var accessLevel = Server.InternalClient.ReadAttribute<byte>(Server.DefaultRequestContext, nodeHandle.NodeId, Attributes.AccessLevel, 0);
                    if ((accessLevel & AccessLevels.CurrentWrite) == 0)
                    {
                        return StatusCodes.BadNotWritable;
                    }

                    // check ACL.
                    if (nodeHandle.UserAccessManager != null && !nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.Write))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }

                    // check if value include source/server timestamp.
                    if (value.SourceTimestamp != DateTime.MinValue || value.ServerTimestamp != DateTime.MinValue)
                    {
                        // must support timestamp writing.
                        if ((accessLevel & 64) == 0)
                        {
                            return StatusCodes.BadWriteNotSupported;
                        }
                    }

                    // check if value included non-good status.
                    if (value.StatusCode != StatusCodes.Good)
                    {
                        // must support status writing.
                        if ((accessLevel & 32) == 0)
                        {
                            return StatusCodes.BadWriteNotSupported;
                        }
                    }
                }
                else
                {
                    // check if attribute is writable.
                    var writeMask = Server.InternalClient.ReadAttribute<UInt32>(Server.DefaultRequestContext, nodeHandle.NodeId, Attributes.WriteMask, 0);

                    // Each attribute has its own WriteMask bit. The write is refused unless that
                    // bit is set on the node.
                    if ((writeMask & Attributes.GetMask(nodeHandle.AttributeId)) == 0)
                    {
                        return StatusCodes.BadNotWritable;
                    }

                    // check ACL.
                    if (nodeHandle.UserAccessManager != null && !nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.WriteAttribute))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }
            }

            // perform internal writes.
            if (nodeHandle.Type == NodeHandleType.Internal)
            {
                return WriteInMemoryNode(context, nodeHandle, indexRange, value);
            }

            if (nodeHandle.Type == NodeHandleType.InternalPolled)
            {
                return WriteMappedNode(context, nodeHandle, indexRange, value);
            }

            return null;
        }

        /// <summary>
        /// Called by the framework to write the values of a transaction.
        /// </summary>
        /// <param name="context">The context to use.</param>
        /// <param name="transaction">The transaction to complete.</param>
        /// <param name="operationHandles">The operation handles.</param>
        /// <param name="settings">The list of request objects.</param>
        /// <remarks>
        /// Reports every operation as unknown unless overridden.
        /// </remarks>
        protected virtual void Write(RequestContext context, TransactionHandle transaction, IList<NodeAttributeOperationHandle> operationHandles, IList<WriteValue> settings)
        {
            // write must be overridden by subclasses.
            DataTransactionHandle dataTransaction = (DataTransactionHandle)transaction;

            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                // return completion result.
                WriteCompleteEventHandler callback = (WriteCompleteEventHandler)transaction.Callback;

                callback(
                    dataTransaction.NodeHandles[ii],
                    dataTransaction.CallbackData,
                    StatusCodes.BadNodeIdUnknown,
                    false);
            }
        }

        /// <summary>
        /// Verifies that the datatype is correct.
        /// </summary>
        protected StatusCode CanWriteDataType(RequestContext context, NodeAttributeHandle nodeHandle, DataValue value)
        {
            // special case for variables.
            if (nodeHandle.AttributeId == Attributes.Value)
            {
                BrowseHandle browseHandle = nodeHandle.BrowseHandle;

                if (browseHandle == null && StatusCode.IsBad(GetBrowseHandle(context, null, nodeHandle.NodeId, out browseHandle)))
                {
                    return StatusCodes.BadNodeIdUnknown;
                }

                NodeMetadata mdt = GetNodeMetadata(context, browseHandle, NodeMetadataMask.DataType, NodeClass.Variable);

                if (mdt == null)
                {
                    return StatusCodes.BadNodeIdUnknown;
                }

                // do a sanity check on the type of the value that should be written.
                if (TypeUtils.IsInstanceOfDataType(value.Value, mdt.DataTypeId, mdt.ValueRank, Server.NamespaceUris, Server.TypeManager) == null)
                {
                    return StatusCodes.BadTypeMismatch;
                }
            }
            else
            {
                if (TypeUtils.IsInstanceOfDataType(
                    value.WrappedValue,
                    Attributes.GetDataType(nodeHandle.AttributeId),
                    Attributes.GetValueRank(nodeHandle.AttributeId),
                    Server.NamespaceUris,
                    Server.TypeManager) == null)
                {
                    return StatusCodes.BadTypeMismatch;
                }
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Reports data changes for any active data monitored items for the node.
        /// </summary>
        protected void ReportDataChanges(RequestContext context, NodeAttributeHandle nodeHandle)
        {
            List<DataMonitoredItem> monitoredItems = null;

            // collect monitored items.
            lock (m_lock)
            {
                // Only the lookup is done under m_lock. The callbacks run after the lock is
                // released.
                NodeAttributeId nodeAttributeId = new NodeAttributeId(nodeHandle.NodeId, nodeHandle.AttributeId);

                if (!m_dataMonitoredItems.TryGetValue(nodeAttributeId, out monitoredItems))
                {
                    monitoredItems = null;
                }
            }

            if (monitoredItems != null)
            {
                // The node is read once, only if at least one item is enabled. Items with a range
                // or an encoding get their own read, so that result is shaped for them.
                bool read = false;

                // check if any monitored check the changes.
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    if (monitoredItems[ii].MonitoringMode != MonitoringMode.Disabled)
                    {
                        read = true;
                        break;
                    }
                }

                // read value and report changes.
                if (read)
                {
                    // Reads with the caller's context, so the values reported go through the same
                    // access checks and translation as a direct read.
                    DataValue value = Read(context, nodeHandle, null, null);

                    for (int ii = 0; ii < monitoredItems.Count; ii++)
                    {
                        if (monitoredItems[ii].MonitoringMode != MonitoringMode.Disabled)
                        {
                            if (String.IsNullOrEmpty(monitoredItems[ii].IndexRange) && QualifiedName.IsNull(monitoredItems[ii].DataEncoding))
                            {
                                monitoredItems[ii].Callback(context, monitoredItems[ii].ItemHandle, value, true);
                            }
                            else
                            {
                                DataValue value2 = Read(context, nodeHandle, monitoredItems[ii].IndexRange, monitoredItems[ii].DataEncoding);
                                monitoredItems[ii].Callback(context, monitoredItems[ii].ItemHandle, value2, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the value to an in-memory node.
        /// </summary>
        private StatusCode WriteInMemoryNode(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            // lookup in-memory node.
            Node node = nodeHandle.UserData as Node;

            if (node == null)
            {
                return StatusCodes.BadNodeIdUnknown;
            }

            StatusCode error;

            // write the value.
            lock (m_lock)
            {
                if (nodeHandle.AttributeId == Attributes.Value)
                {
                    error = WriteValue(node, value, indexRange);
                }
                else
                {
                    error = WriteNonValue(context, node, nodeHandle.AttributeId, value, indexRange);
                }
            }

            // Change notification and the write-completed hook run only after a successful write
            // and outside m_lock. ReportDataChanges takes m_lock again and reads the node.
            if (StatusCode.IsGood(error))
            {
                ReportDataChanges(context, nodeHandle);
                InMemoryNodeWriteCompleted(context, nodeHandle, node);
            }

            return error;
        }

        /// <summary>
        /// Write a non-value attribute to a node.
        /// </summary>
        private StatusCode WriteNonValue(RequestContext context, Node node, uint attributeId, DataValue value, string indexRange)
        {
            // check for partial write.
            if (!String.IsNullOrEmpty(indexRange))
            {
                return StatusCodes.BadIndexRangeInvalid;
            }

            // check for non-zero status code
            if (value.StatusCode != StatusCodes.Good)
            {
                return StatusCodes.BadWriteNotSupported;
            }

            // check for timestamps.
            if (value.ServerTimestamp != DateTime.MinValue || value.SourceTimestamp != DateTime.MinValue)
            {
                return StatusCodes.BadWriteNotSupported;
            }

            // write value.
            return node.Write(attributeId, value.Value);
        }

        /// <summary>
        /// Writes a value to an in-memory node.
        /// </summary>
        private StatusCode WriteValue(Node node, DataValue value, string indexRange)
        {
            VariableNode variable = node as VariableNode;
            VariableTypeNode variableType = null;

            if (variable == null)
            {
                variableType = node as VariableTypeNode;

                if (variableType == null)
                {
                    return StatusCodes.BadAttributeIdInvalid;
                }
            }

            NodeId dataType = (variable != null) ? variable.DataType : variableType.DataType;
            int valueRank = (variable != null) ? variable.ValueRank : variableType.ValueRank;

            // VariableTypeNode
            if (variableType != null)
            {
                // check for non-zero status code
                if (value.StatusCode != StatusCodes.Good)
                {
                    return StatusCodes.BadWriteNotSupported;
                }

                // check for timestamps.
                if (value.ServerTimestamp != DateTime.MinValue || value.SourceTimestamp != DateTime.MinValue)
                {
                    return StatusCodes.BadWriteNotSupported;
                }
            }

            // VariableNode
            if (variable != null)
            {
                // check for server timestamp
                if (value.ServerTimestamp != DateTime.MinValue)
                {
                    return StatusCodes.BadWriteNotSupported;
                }
            }

            // check for null value.
            if (value.StatusCode.IsBad() && value.WrappedValue.IsNull)
            {
                // nothing to do.
            }
            else
            {
                // verify data type.
                if (TypeUtils.IsInstanceOfDataType(value.WrappedValue, dataType, valueRank, Server.NamespaceUris, Server.TypeManager) == null)
                {
                    return StatusCodes.BadTypeMismatch;
                }
            }

            // get current value.
            Variant wrappedValue = value.WrappedValue;

            // check for partial write.
            if (!String.IsNullOrEmpty(indexRange))
            {
                if (variable != null)
                {
                    wrappedValue = variable.Value;
                }
                else if (variableType != null)
                {
                    wrappedValue = variableType.Value;
                }

                object currentValue = wrappedValue.Value;
                TypeInfo typeInfo = wrappedValue.TypeInfo;

                try
                {
                    // parse the index range.
                    NumericRange range = NumericRange.Parse(indexRange);

                    // clone the current value so as not to corrupt the node.
                    currentValue = TypeUtils.Clone(currentValue);

                    // update the array.
                    StatusCode error = range.UpdateRange(ref currentValue, value.Value);

                    if (StatusCode.IsBad(error))
                    {
                        return error;
                    }

                    // update type to show dimensions
                    wrappedValue = new Variant(currentValue, typeInfo);
                }
                catch (Exception e)
                {
                    return new StatusCode(e);
                }
            }

            // write value.
            if (variable != null)
            {
                variable.Value = wrappedValue;
                variable.StatusCode = value.StatusCode;

                // update timestamp.
                if (value.SourceTimestamp != DateTime.MinValue)
                {
                    variable.Timestamp = value.SourceTimestamp;
                }
                else
                {
                    // The write time is used when the client sent no source timestamp, so a read
                    // never falls back to the read time.
                    variable.Timestamp = DateTime.UtcNow;
                }
            }
            else if (variableType != null)
            {
                variableType.Value = wrappedValue;
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Writes the value to a mapped node.
        /// </summary>
        private StatusCode WriteMappedNode(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            // lookup mapped node.
            MappedNode node = nodeHandle.UserData as MappedNode;

            if (node == null)
            {
                return StatusCodes.BadNodeIdUnknown;
            }

            // check the access to the node.
            if (nodeHandle.UserAccessManager != null && !nodeHandle.UserAccessManager.HasAccess(context, nodeHandle, UserAccessMask.Write))
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // check the type of the value being written.
            StatusCode error = CanWriteDataType(context, nodeHandle, value);

            if (StatusCode.IsBad(error))
            {
                return error;
            }

            // write the value - ensure that not reads occur while value is being updated.
            lock (node.Lock)
            {
                // apply range to existing value.
                if (!String.IsNullOrEmpty(indexRange))
                {
                    // With a bad mapping status there is no current value to apply a range to, so
                    // partial writes are refused.
                    if (StatusCode.IsBad(node.Mapping.StatusCode))
                    {
                        return StatusCodes.BadIndexRangeInvalid;
                    }

                    DataValue value2 = node.Mapper.GetValue(context, node.Mapping);
                    object newValue = value2.WrappedValue.Value;
                    TypeInfo typeInfo = value2.WrappedValue.TypeInfo;

                    try
                    {
                        // parse the index range.
                        NumericRange range = NumericRange.Parse(indexRange);

                        // clone the current value so as not to corrupt the node.
                        newValue = TypeUtils.Clone(newValue);

                        // update the array.
                        error = range.UpdateRange(ref newValue, value.Value);

                        if (StatusCode.IsBad(error))
                        {
                            return error;
                        }
                    }
                    catch (Exception e)
                    {
                        return new StatusCode(e);
                    }

                    // The caller's DataValue is replaced with the merged full array, so SetValue
                    // always gets the whole value.
                    value.WrappedValue = new Variant(newValue, typeInfo);
                }

                // write value to node
                try
                {
                    node.Mapper.SetValue(context, node.Mapping, value);
                    // The mapping takes on the status written, so a bad status makes later reads
                    // return only that status.
                    node.Mapping.StatusCode = value.StatusCode;
                    error = StatusCodes.Good;
                }
                catch (Exception e)
                {
                    error = new StatusCode(e);
                }
            }

            // Observers are notified outside node.Lock, because ReportDataChanges reads the node
            // again through ReadMappedNode, which takes that lock.
            if (StatusCode.IsGood(error))
            {
                ReportDataChanges(context, nodeHandle);
            }

            return error;
        }

        /// <summary>
        /// Calls StartDataMonitoring().
        /// </summary>
        protected virtual void FinishStartDataMonitoringTransaction(TransactionHandle transaction)
        {
            DataTransactionHandle dataTransaction = transaction as DataTransactionHandle;
            StartDataMonitoring(transaction.Context, transaction, dataTransaction.NodeHandles, dataTransaction.GetList<UInt32>(), dataTransaction.GetList<MonitoredItemCreateRequest>(), dataTransaction.GetList<DataChangeEventHandler>());
        }
        #endregion
    }
}
