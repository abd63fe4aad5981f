/*
 * Checks event filters sent by clients and evaluates their where clauses against events.
 * ValidateFilter checks each select clause and each where-clause element. For every valid
 * SimpleAttributeOperand it stores an OptimizedOperand in the operand's UserData and allocates an
 * integer field handle keyed by the operand's browse path. UpdateReferenceCount then raises or
 * lowers the reference counts of those handles, and GetFieldHandle and IsSubscribed report only
 * handles whose count is above zero. Evaluate walks the where clause recursively from element 0,
 * reading operand values through the cached OptimizedOperand and applying implicit type conversion
 * and three-valued logic. The handle tables are shared state guarded by one lock, while the
 * evaluation code is static and touches no instance state.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Validates and evaluates event filters for a server.
    /// </summary>
    public class FilterManager
    {
        #region Private Members
        /// <summary>
        /// The next id to assign to a handle.
        /// </summary>
        private int m_nextHandle;
        /// <summary>
        /// The Handle objects indexed by Id.
        /// </summary>
        private Dictionary<int, Handle> m_handles;
        /// <summary>
        /// The browse paths for which handles have been allocated.
        /// </summary>
        private Dictionary<string, Handle> m_browsePaths;
        /// <summary>
        /// The server that owns the manager.
        /// </summary>
        private ServerManager m_server;
        /// <summary>
        /// The lock to use.
        /// </summary>
        private object m_lock = new object();
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes the manager with the server that owns it.
        /// </summary>
        /// <param name="server">The server that owns the manager.</param>
        public FilterManager(ServerManager server)
        {
            // Within this class the owning server is read only through the NamespaceUris property.
            m_server = server;
            // Handles are found by id in m_handles and by browse path in m_browsePaths. Both
            // dictionaries hold the same Handle objects, so a change to Refs made through one
            // lookup is seen through the other.
            m_handles = new Dictionary<int, Handle>();
            m_browsePaths = new Dictionary<string, Handle>();
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Gets the namespace uris used by the server.
        /// </summary>
        /// <value>The namespace uris.</value>
        public NamespaceTable NamespaceUris
        {
            // Delegates to the owning server. Validation and evaluation themselves take the
            // namespace table from their context argument instead.
            get {return m_server.NamespaceUris;}
        }

        /// <summary>
        /// Validates that an event filter.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="filterResult">The filter result.</param>
        /// <returns>A StatusCode values indicating if any of the filter operands were invalid.</returns>
        public StatusCode ValidateFilter(ServerContext context, EventFilter filter, out EventFilterResult filterResult)
        {
            // Starts as Good and can only change to BadEventFilterInvalid. The detail for each
            // clause goes into filterResult, so one bad clause does not stop the remaining clauses
            // from being checked.
            StatusCode overallResult = StatusCodes.Good;

            // A result object is created even when every clause passes. It receives one entry per
            // select clause and one per where element, in the same order as in the filter.
            filterResult = new EventFilterResult();

            foreach (SimpleAttributeOperand operand in filter.SelectClauses)
            {
                // Besides checking the operand, ValidateOperand attaches an OptimizedOperand to it
                // and allocates a field handle for its browse path. Validation must therefore run
                // before UpdateReferenceCount or Evaluate rely on that data.
                StatusCode result = ValidateOperand(context, operand);
                if (StatusCode.IsBad(result))
                {
                    overallResult = StatusCodes.BadEventFilterInvalid;
                }

                // Good codes are recorded too, so SelectClauseResults stays index-aligned with
                // SelectClauses.
                filterResult.SelectClauseResults.Add(result);
            }

            // Each element is checked together with its own position, so the private overload can
            // require ElementOperand references to point only to later elements.
            for (int ii = 0; ii < filter.WhereClause.Elements.Count; ii++)
            {
                ContentFilterElementResult elementResult = ValidateFilter(context, ii, filter.WhereClause.Elements[ii]);

                if (StatusCode.IsBad(elementResult.StatusCode))
                {
                    overallResult = StatusCodes.BadEventFilterInvalid;
                }

                // One entry is added per element whether it passed or not, keeping ElementResults
                // aligned with WhereClause.Elements.
                filterResult.WhereClauseResult.ElementResults.Add(elementResult);
            }

            return overallResult;
        }

        /// <summary>
        /// Updates the reference count for an event filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        public void UpdateReferenceCount(EventFilter filter, bool enabled)
        {
            // Holding the lock across the whole filter updates the counts for all of its operands
            // as one step relative to concurrent GetFieldHandle, CreateFieldHandle and
            // IsSubscribed calls.
            lock (m_lock)
            {
                // update ref count for select clauses.
                foreach (SimpleAttributeOperand operand in filter.SelectClauses)
                {
                    // UserData is filled in by ValidateOperand. An operand whose UserData holds no
                    // OptimizedOperand, as for one that never passed validation, is skipped and
                    // affects no count.
                    OptimizedOperand optimizedOperand = operand.UserData as OptimizedOperand;

                    if (optimizedOperand != null)
                    {
                        Handle handle = null;

                        // Browse paths without a handle are ignored. Handles are created by
                        // CreateFieldHandle during validation and are not removed, so a filter
                        // validated on this manager normally finds its paths here.
                        if (m_browsePaths.TryGetValue(optimizedOperand.BrowsePath, out handle))
                        {
                            // Each enable adds one and each disable subtracts one, so calls must
                            // be paired. Enabling the same filter twice needs two disables before
                            // its handles stop counting as subscribed. A path used by several
                            // operands of one filter is counted once for each of those operands.
                            handle.Refs += (enabled)?+1:-1;

                            // The count is not clamped. An extra disable only writes an error
                            // trace and leaves a negative value, which GetFieldHandle and
                            // IsSubscribed treat the same as zero because both test for Refs
                            // greater than zero.
                            if (handle.Refs < 0)
                            {
                                TraceBase<TraceServerModuleInfo>.Error("EventField '{0}' Handle RefCount < 0!", optimizedOperand.BrowsePath);
                            }
                        }
                    }
                }

                // update ref count for where clauses
                for (int ii = 0; ii < filter.WhereClause.Elements.Count; ii++)
                {
                    // Where-clause operands are counted in the same way as select clauses. Only
                    // SimpleAttributeOperand bodies carry handles, so literal and element operands
                    // pass through without effect.
                    foreach (ExtensionObject extension in filter.WhereClause.Elements[ii].FilterOperands)
                    {
                        // Null operands are skipped here instead of raising an error; validation
                        // already reports them as BadFilterOperandInvalid.
                        if (ExtensionObject.IsNull(extension))
                        {
                            continue;
                        }

                        SimpleAttributeOperand operand = extension.Body as SimpleAttributeOperand;

                        if (operand != null)
                        {
                            OptimizedOperand optimizedOperand = operand.UserData as OptimizedOperand;

                            if (optimizedOperand != null)
                            {
                                Handle handle = null;

                                if (m_browsePaths.TryGetValue(optimizedOperand.BrowsePath, out handle))
                                {
                                    handle.Refs += (enabled)?+1:-1;

                                    if (handle.Refs < 0)
                                    {
                                        TraceBase<TraceServerModuleInfo>.Error("EventField '{0}' Handle RefCount < 0!", optimizedOperand.BrowsePath);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Field Handle Management Methods
        /// <summary>
        /// Finds the handle for the specified browse path.
        /// </summary>
        public int GetFieldHandle(string browsePath)
        {
            lock (m_lock)
            {
                // A null path is stored and looked up as the empty string, matching
                // CreateFieldHandle, because a Dictionary key cannot be null.
                if (browsePath == null)
                {
                    browsePath = String.Empty;
                }
                
                Handle handle = null;

                if (m_browsePaths.TryGetValue(browsePath, out handle))
                {
                    // A handle exists from validation onward but is reported only while at least
                    // one enabled filter uses it. Otherwise 0 is returned. That value cannot clash
                    // with a real id, because ids start at 1.
                    if (handle.Refs > 0)
                    {
                        return handle.Id;
                    }
                }

                return 0;
            }
        }
    
        /// <summary>
        /// Creates a new handle.
        /// </summary>
        public int CreateFieldHandle(string browsePath)
        {
            lock (m_lock)
            {
                // Null is mapped to the empty string for the same reason as in GetFieldHandle, so
                // both methods agree on the key.
                if (browsePath == null)
                {
                    browsePath = String.Empty;
                }

                Handle handle = null;
                
                // Repeated calls with the same path return the same id. Every operand that names a
                // given field therefore shares one handle and one reference count.
                if (!m_browsePaths.TryGetValue(browsePath, out handle))
                {
                    handle = new Handle();
                    // Pre-increment makes the first id 1 and keeps 0 free as the "no handle" value
                    // from GetFieldHandle. Example: a first new path gets 1, a second distinct
                    // path gets 2, and the first path asked for again still gets 1.
                    handle.Id = ++m_nextHandle;
                    // Both maps are written together so a lookup by path and a lookup by id always
                    // reach the same object.
                    m_browsePaths[browsePath] = handle;
                    m_handles[handle.Id] = handle;
                }
            
                // A newly created handle has Refs 0, so it does not count as subscribed until
                // UpdateReferenceCount enables a filter that uses it.
                return handle.Id;
            }
        }

        /// <summary>
        /// Check if a handle is subscribed.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns><c>true</c> if the handle is subscribed; otherwise <c>false</c>.</returns>
        public bool IsSubscribed(int id)
        {
            lock (m_lock)
            {
                Handle handle = null;
                
                // Unknown ids, including 0, give false. A known id gives true only while its count
                // is positive.
                if (m_handles.TryGetValue(id, out handle))
                {
                    if (handle.Refs > 0)
                    {
                        return true;
                    }
                }
                
                return false;
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Record shared by both lookup maps for one browse path: Id is the number handed out to
        /// callers, and Refs counts the enabled filter operands that use the path.
        /// </summary>
        private class Handle
        {
            public int Id;
            public int Refs;
        }

        /// <summary>
        /// Evaluates a filter using the provided target.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="target">The target to evaluate.</param>
        /// <returns>True if the filter evaluated to true.</returns>
        public static bool Evaluate(RequestContext context, ContentFilter filter, GenericEvent target)
        {
            // A missing or empty where clause accepts every event.
            if (filter == null || filter.Elements.Count == 0)
            {
                return true;
            }

            // Element 0 is the root of the expression tree. Only a boxed true counts as a match,
            // so false, null (unknown) and any non-Boolean result, such as the value produced by a
            // Cast element, all reject the event.
            return (Evaluate(context, filter, target, 0) as Boolean?) == true;
        }
    
        /// <summary>
        /// Validates a filter element.
        /// </summary>
        private ContentFilterElementResult ValidateFilter(ServerContext context, int index, ContentFilterElement element)
        {
            // Set by the switch below when the operand count fits the operator.
            bool valid = false;

            // Only the number of operands is checked here. Unary operators need one, binary
            // operators two, Between three (value, lower bound, upper bound) and InList at least
            // two (value plus at least one candidate). Operators with no case here, such as
            // RelatedTo, are rejected with BadFilterOperatorInvalid even though Evaluate has a
            // case for them.
            switch (element.FilterOperator)
            {
                case FilterOperator.IsNull:
                case FilterOperator.Not:                
                case FilterOperator.InView:
                case FilterOperator.OfType:
                {
                    valid = (element.FilterOperands.Count == 1);
                    break;
                }
            
                case FilterOperator.Equals:
                case FilterOperator.GreaterThan:
                case FilterOperator.LessThan:
                case FilterOperator.GreaterThanOrEqual:
                case FilterOperator.LessThanOrEqual:
                case FilterOperator.Like:
                case FilterOperator.And:
                case FilterOperator.Or:
                case FilterOperator.Cast:
                case FilterOperator.BitwiseAnd:
                case FilterOperator.BitwiseOr:
                {
                    valid = (element.FilterOperands.Count == 2);
                    break;
                }

                case FilterOperator.Between:
                {
                    valid = (element.FilterOperands.Count == 3);
                    break;
                }

                case FilterOperator.InList:
                {
                    valid = (element.FilterOperands.Count >= 2);
                    break;
                }

                default:
                {
                    return new ContentFilterElementResult() { StatusCode = StatusCodes.BadFilterOperatorInvalid };
                }
            }

            // A count mismatch is returned without any per-operand codes, since the operands were
            // not examined.
            if (!valid)
            {
                return new ContentFilterElementResult() { StatusCode = StatusCodes.BadFilterOperandCountMismatch };
            }

            // The element status keeps its default unless an operand fails. One OperandStatusCodes
            // entry is added for each operand, so that list lines up with FilterOperands even when
            // some operands fail.
            ContentFilterElementResult result = new ContentFilterElementResult();

            foreach (ExtensionObject operandToCheck in element.FilterOperands)
            {
                if (ExtensionObject.IsNull(operandToCheck))
                {
                    result.StatusCode     = StatusCodes.BadFilterOperandInvalid;
                    result.OperandStatusCodes.Add(StatusCodes.BadFilterOperandInvalid);
                    continue;
                }

                ElementOperand elementOperand = operandToCheck.Body as ElementOperand;

                if (elementOperand != null)
                {
                    // An element may only refer to a later element. Example: element 2 may use
                    // index 3 or 5 but not 2 or 1. Because evaluation starts at element 0 and
                    // every reference moves forward, the recursion through GetValue cannot loop.
                    // The upper bound is not checked here; GetValue checks it during evaluation.
                    if (elementOperand.Index <= (uint)index)
                    {
                        result.StatusCode     = StatusCodes.BadFilterOperandInvalid;
                        result.OperandStatusCodes.Add(StatusCodes.BadFilterOperandInvalid);
                        continue;
                    }

                    result.OperandStatusCodes.Add(StatusCodes.Good);
                    continue;
                }

                LiteralOperand literalOperand = operandToCheck.Body as LiteralOperand;

                // Literal values are accepted as they are. Their types are reconciled only during
                // evaluation, through implicit conversion.
                if (literalOperand != null)
                {
                    result.OperandStatusCodes.Add(StatusCodes.Good);
                    continue;
                }

                SimpleAttributeOperand simpleAttributeOperand = operandToCheck.Body as SimpleAttributeOperand;

                if (simpleAttributeOperand != null)
                {
                    // Validating the operand also attaches its OptimizedOperand and field handle,
                    // which GetValue and UpdateReferenceCount later read.
                    StatusCode status = ValidateOperand(context, simpleAttributeOperand);

                    if (StatusCode.IsBad(status))
                    {
                        result.StatusCode     = StatusCodes.BadFilterOperandInvalid;
                        // The specific code from ValidateOperand is kept for this operand, while
                        // the element as a whole is marked BadFilterOperandInvalid.
                        result.OperandStatusCodes.Add(status);
                        continue;
                    }

                    result.OperandStatusCodes.Add(StatusCodes.Good);
                    continue;
                }

                // Any other kind of operand body, whether or not it is some other FilterOperand,
                // is rejected.
                result.StatusCode     = StatusCodes.BadFilterOperandInvalid;
                result.OperandStatusCodes.Add(StatusCodes.BadFilterOperandInvalid);
            }

            return result;
        }
    
        /// <summary>
        /// Validates a simple attribute operand.
        /// </summary>
        private StatusCode ValidateOperand(ServerContext context, SimpleAttributeOperand operand)
        {          
            // Only the NodeId and Value attributes of event fields can be selected. Any other
            // attribute id fails before the operand or the handle tables are touched.
            if (operand.AttributeId != Attributes.NodeId && operand.AttributeId != Attributes.Value)
            {
                return StatusCodes.BadAttributeIdInvalid;
            }

            NodeId typeId = NodeId.Null;

            if (!NodeId.IsNull(operand.TypeDefinitionId))
            {
                // The type definition is resolved to a local NodeId through the context's
                // namespace table. It must be BaseEventType or a subtype of it.
                typeId = ExpandedNodeId.ToNodeId(operand.TypeDefinitionId, context.NamespaceUris);

                if (!context.TypeTable.IsTypeOf(typeId, ObjectTypeIds.BaseEventType))
                {
                    return StatusCodes.BadTypeDefinitionInvalid;
                }
            }
            else
            {
                // When no type is given, the operand is taken relative to BaseEventType.
                typeId = ObjectTypeIds.BaseEventType;
            }

            NumericRange indexRange = NumericRange.Empty;

            // A null or empty IndexRange leaves NumericRange.Empty, meaning the whole value. A
            // string that cannot be parsed turns the parse exception into the returned status, and
            // no handle is allocated.
            if (!String.IsNullOrEmpty(operand.IndexRange))
            {
                try
                {
                    indexRange = NumericRange.Parse(operand.IndexRange);
                }
                catch (Exception e)
                {
                    return new StatusCode(e);
                }
            }

            // The browse path is flattened to a string, which serves as the key for the shared
            // field handle.
            OptimizedOperand optimizedOperand = new OptimizedOperand(typeId, AbsoluteName.ToString(operand.BrowsePath));
            optimizedOperand.AttributeId      = operand.AttributeId;
            optimizedOperand.IndexRange       = indexRange;
            // Allocating here gives every validated operand a handle, even when its filter is
            // never enabled. The handle counts as subscribed only after UpdateReferenceCount
            // enables the filter.
            optimizedOperand.Handle           = CreateFieldHandle(optimizedOperand.BrowsePath);

            // The result is cached on the operand itself, where GetValue and UpdateReferenceCount
            // read it back. Validating the same operand again replaces it.
            operand.UserData     = optimizedOperand;
            return StatusCodes.Good;
        }
    
        /// <summary>
        /// Evaluates an element in a filter.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="target">The target being evaluated.</param>
        /// <param name="index">The index in the filter where the element is found.</param>
        /// <returns>The result of evaluating the filter.</returns>
        private static object Evaluate(RequestContext context, ContentFilter filter, GenericEvent target, int index)
        {
            // The index is 0 for the root or comes from an ElementOperand reached through
            // GetValue. The result is boxed: a bool, a nullable bool where null means unknown, or
            // an arbitrary value for Cast.
            ContentFilterElement element = filter.Elements[index];
        
            switch (element.FilterOperator)
            {
                // logical operators. 
                case FilterOperator.And:     return And(context, filter, target, element);
                case FilterOperator.Or:      return Or(context, filter, target, element);
                case FilterOperator.Not:     return Not(context, filter, target, element);

                // comparison  operators.
                case FilterOperator.Equals:              return Equals(context, filter, target, element);
                case FilterOperator.GreaterThan:         return GreaterThan(context, filter, target, element);
                case FilterOperator.GreaterThanOrEqual:  return GreaterThanOrEqual(context, filter, target, element);
                case FilterOperator.LessThan:            return LessThan(context, filter, target, element);
                case FilterOperator.LessThanOrEqual:     return LessThanOrEqual(context, filter, target, element);
                case FilterOperator.Between:             return Between(context, filter, target, element);
                case FilterOperator.InList:              return InList(context, filter, target, element);
                case FilterOperator.Like:                return Like(context, filter, target, element);
                case FilterOperator.IsNull:              return IsNull(context, filter, target, element);
                case FilterOperator.Cast:                return Cast(context, filter, target, element);
                
                // advanced stuff.
                case FilterOperator.OfType:              return OfType(context, filter, target, element);
                case FilterOperator.InView:              return InView(context, filter, target, element);
                case FilterOperator.RelatedTo:           return RelatedTo(context, filter, target, element);
            }

            // Reached only for operators with no case above. The exception propagates out of the
            // public Evaluate to its caller.
            throw new StatusException(StatusCodes.BadUnexpectedError, "FilterOperator is not recognized.");
        }
        #endregion

        #region Operand Support Functions
        /// <summary>
        /// Returns the filter operands.
        /// </summary>
        private static FilterOperand[] GetOperands(ContentFilterElement element, int expectedCount)
        {
            // The array is sized from the element, so when the count check is disabled every
            // operand present is returned.
            FilterOperand[] operands = new FilterOperand[element.FilterOperands.Count];      
            int ii = 0;

            foreach (ExtensionObject extension in element.FilterOperands)
            {
                // Null or unsupported operand bodies end evaluation with a StatusException instead
                // of being skipped.
                if (ExtensionObject.IsNull(extension))
                {
                    throw new StatusException(StatusCodes.BadUnexpectedError, "FilterOperand is null.");
                }

                FilterOperand operand = extension.Body as FilterOperand;
            
                if (operand == null)
                {
                    throw new StatusException(StatusCodes.BadUnexpectedError, "FilterOperand is not supported.");
                }

                operands[ii++] = operand;
            }

            // An expectedCount of 0 skips the count check; InList passes 0 because its length
            // varies. Example: And expects 2, so an And element with 3 operands throws here.
            if (expectedCount > 0 && expectedCount != operands.Length)
            {
                throw new StatusException(StatusCodes.BadUnexpectedError, "ContentFilterElement does not have the correct number of operands.");
            }

            return operands;
        }

        /// <summary>
        /// Gets the value associated with the filter value.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="operand">The operands.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="target">The target.</param>
        /// <returns>The value for the filter operand.</returns>
        private static object GetValue(RequestContext context, FilterOperand operand, ContentFilter filter, GenericEvent target)
        {
             // A literal yields the raw value inside its Variant rather than the Variant itself,
             // so the type checks that follow see the underlying CLR type.
             LiteralOperand literalOperand = operand as LiteralOperand;

            if (literalOperand != null)
            {
                Variant value = literalOperand.Value;
                return value.Value;
            }

            SimpleAttributeOperand simpleOperand = operand as SimpleAttributeOperand;

            if (simpleOperand != null)
            {
                // The operand must have passed ValidateOperand first, since the index range is
                // read from the OptimizedOperand stored in UserData.
                OptimizedOperand optimized = simpleOperand.UserData as OptimizedOperand;
                // The event supplies the field value named by this operand.
                Variant value = target.Get(simpleOperand);
                object result = value.Value;

                // An index range narrows the value before it is used, for example to one element
                // of an array field. If the range cannot be applied, the operand evaluates to null
                // rather than raising an error.
                if (!optimized.IndexRange.IsEmpty)
                {
                    if (StatusCode.IsBad(optimized.IndexRange.ApplyRange(ref result)))
                    {
                        return null;
                    }
                }                

                return result;
            }

            ElementOperand elementOperand = operand as ElementOperand;

            if (elementOperand != null)
            {
                // Validation checked only that the index points after the current element. The
                // check against the element count happens here.
                if (elementOperand.Index >= (uint)filter.Elements.Count)
                {
                    throw new StatusException(StatusCodes.BadFilterOperandInvalid, "ElementOperand index is out of range.");
                }

                // Nested elements are evaluated on demand each time they are referenced. Results
                // are not cached, so an element referenced twice is evaluated twice.
                return Evaluate(context, filter, target, (int)elementOperand.Index);
            }

            throw new StatusException(StatusCodes.BadUnexpectedError, "FilterOperand is not supported.");
        }
        #endregion
        
        #region Simple Operator Implementation

        /// <summary>
        /// Gets the data type for a value.
        /// </summary>
        private static BuiltInType GetBuiltInType(object value)
        {
            // Null maps to BuiltInType.Null, which Cast turns into DBNull and which has precedence
            // 0 in implicit conversion.
            if (value == null)
            {
                return BuiltInType.Null;
            }

            Type system = value.GetType();

            // Arrays are classified by their element type, so an int[] reports Int32. The To*
            // converters then handle the array case element by element.
            if (value is Array)
            {
                system = value.GetType().GetElementType();
            }

            if (system == typeof(bool)) return BuiltInType.Boolean;
            if (system == typeof(sbyte)) return BuiltInType.SByte;
            if (system == typeof(byte)) return BuiltInType.Byte;
            if (system == typeof(Int16)) return BuiltInType.Int16;
            if (system == typeof(UInt16)) return BuiltInType.UInt16;
            if (system == typeof(Int32)) return BuiltInType.Int32;
            if (system == typeof(UInt32)) return BuiltInType.UInt32;
            if (system == typeof(double)) return BuiltInType.Double;
            if (system == typeof(float)) return BuiltInType.Float;
            if (system == typeof(Int64)) return BuiltInType.Int64;
            if (system == typeof(UInt64)) return BuiltInType.UInt64;
            if (system == typeof(string)) return BuiltInType.String;
            if (system == typeof(DateTime)) return BuiltInType.DateTime;
            if (system == typeof(Guid)) return BuiltInType.Guid;
            if (system == typeof(Uuid)) return BuiltInType.Guid;
            if (system == typeof(byte[])) return BuiltInType.ByteString;
            if (system == typeof(XmlElement)) return BuiltInType.XmlElement;
            if (system == typeof(NodeId)) return BuiltInType.NodeId;
            if (system == typeof(ExpandedNodeId)) return BuiltInType.ExpandedNodeId;
            if (system == typeof(StatusCode)) return BuiltInType.StatusCode;
            if (system == typeof(DiagnosticInfo)) return BuiltInType.DiagnosticInfo;
            if (system == typeof(QualifiedName)) return BuiltInType.QualifiedName;
            if (system == typeof(LocalizedText)) return BuiltInType.LocalizedText;
            if (system == typeof(ExtensionObject)) return BuiltInType.ExtensionObject;
            if (system == typeof(DataValue)) return BuiltInType.DataValue;
            if (system == typeof(Variant)) return BuiltInType.Variant;
            // A plain object is treated as Variant, which has no conversion target in Cast and
            // precedence 0.
            if (system == typeof(Object)) return BuiltInType.Variant;
        
            // Any enum type reports Enumeration, which has no converter, so casting such a value
            // gives DBNull.
            if (system.IsEnum)
            {
               return BuiltInType.Enumeration;
            }

            // Unlisted types report Null, so Cast gives DBNull for them.
            return BuiltInType.Null;
        }

        /// <summary>
        /// Gets the type of a DataType..
        /// </summary>
        private static BuiltInType GetBuiltInType(NodeId datatypeId)
        {
            // Only numeric ids in namespace 0 can name a built-in data type. Anything else gives
            // Null, and the Cast operator then returns DBNull.
            if (datatypeId == null || datatypeId.NamespaceIndex != 0 || datatypeId.IdType != IdType.Numeric)
            {
                return BuiltInType.Null;
            }

            // The numeric identifier is used directly as the BuiltInType value, so this relies on
            // the built-in DataType ids matching the enum's numbering.
            return (BuiltInType)Enum.ToObject(typeof(BuiltInType), datatypeId.Identifier);
        }

        /// <summary>
        /// Gets the precedence of a data type during the implicit conversion operation.
        /// </summary>
        private static int GetDataTypePrecedence(BuiltInType type)
        {
            // In DoImplicitConversion the operand with the lower number is converted to the type
            // of the other one. Every numeric type ranks above Boolean, and Boolean ranks above
            // Guid, String and the id and name types. Types not listed, such as DateTime and
            // ByteString, get 0.
            switch (type)
            {
                case BuiltInType.Double: return 18;
                case BuiltInType.Float: return 17;
                case BuiltInType.Int64: return 16;
                case BuiltInType.UInt64: return 15;
                case BuiltInType.Int32: return 14;
                case BuiltInType.UInt32: return 13;
                case BuiltInType.StatusCode: return 12;
                case BuiltInType.Int16: return 11;
                case BuiltInType.UInt16: return 10;
                case BuiltInType.SByte: return 9;
                case BuiltInType.Byte: return 8;
                case BuiltInType.Boolean: return 7;
                case BuiltInType.Guid: return 6;
                case BuiltInType.String: return 5;
                case BuiltInType.ExpandedNodeId: return 4;
                case BuiltInType.NodeId: return 3;
                case BuiltInType.LocalizedText: return 2;
                case BuiltInType.QualifiedName: return 1;
            }

            return 0;
        }

        /// <summary>
        /// Applies the implicit conversion rules and converts the inputs to the most appropriate data type.
        /// </summary>
        private static void DoImplicitConversion(ref object value1, ref object value2)
        {
            // Example: Int32 5 (precedence 14) against Double 2.5 (18) converts the 5 to 5.0.
            // String "7" (5) against Int32 7 (14) parses the string into the Int32 7.
            BuiltInType type1 = GetBuiltInType(value1);
            BuiltInType type2 = GetBuiltInType(value2);

            int precedence1 = GetDataTypePrecedence(type1);
            int precedence2 = GetDataTypePrecedence(type2);

            // Equal precedence leaves both values unchanged. This includes two rank-0 types, such
            // as DateTime against null, and then IsEqual or CompareTo sees the original types.
            if (precedence1 == precedence2)
            {
                return;
            }

            if (precedence1 > precedence2)
            {
                // Only the lower-ranked value is replaced. If its conversion fails it becomes
                // DBNull, which makes the ordering operators return null and Equals return false.
                value2 = Cast(value2, type2, type1);
                return;
            }

            value1 = Cast(value1, type1, type2);
        }

        /// <summary>
        /// Checks if two values are equal.
        /// </summary>
        private static bool IsEqual(object value1, object value2)
        {
            // Two nulls are equal, and a null against any value is not.
            if (value1 == null || value2 == null)
            {
                return (value1 == null && value2 == null);
            }

            // DBNull marks a failed conversion. Two DBNull values count as equal, but one against
            // a real value does not.
            if (value1 is System.DBNull || value2 is System.DBNull)
            {
                return (value1 is System.DBNull && value2 is System.DBNull);
            }

            // Values of different runtime types never match. Example: an Int32 and an Int32[] both
            // classify as Int32, so neither is converted, and this check then returns false.
            if (value1.GetType() != value2.GetType())
            {
                return false;
            }

            // Values of the same runtime type are compared by TypeUtils.IsEqual.
            return TypeUtils.IsEqual(value1, value2);
        }

        /// <summary>
        /// Matches the target to a pattern.
        /// </summary>
        /// <param name="target">The target represented as an ASCII string.</param>
        /// <param name="pattern">The pattern represented as an ASCII string.</param>
        /// <returns>True if the target matches the pattern.</returns>
        private static bool Match(string target, string pattern)
        {
            // Turns the LIKE-style pattern into a regular expression in four steps. First the
            // regex metacharacters ^ $ . | ? * + ( ) are escaped so they match literally. Then an
            // unescaped % becomes .+ (one or more characters), an unescaped _ becomes . (exactly
            // one character), and an unescaped [! opens a negated character class. A backslash
            // before % or _ keeps it literal. Example: "Tank%" matches "Tank12" but not "Tank",
            // because % needs at least one character.
            string expression = pattern;

            // escape all regex escape characters.

            expression = Regex.Replace(
                expression,
                @"([\^\$\.\|\?\*\+\(\)])", 
                @"\$1",
                RegexOptions.Compiled);

            // replace unescaped like wild cards with .+

            expression = Regex.Replace(
                expression,
                @"(?<!\\)%",
                @".+",
                RegexOptions.Compiled);

            // replace unescaped single char wild cards with .

            expression = Regex.Replace(
                expression,
                @"(?<!\\)_",
                @".",
                RegexOptions.Compiled);

            // convert unescaped exclude character lists.

            expression = Regex.Replace(
                expression,
                @"(?<!\\)(\[!)",
                @"[^",
                RegexOptions.Compiled);

            // The expression is anchored, so the whole target must match. For example, pattern
            // "Tank_" becomes "Tank." and matches "Tank1" but not "MyTank12".
            return Regex.IsMatch(target, "^" + expression + "$");
        }

        /// <summary>
        /// Converts a value to a Boolean.
        /// </summary>
        private static object ToBoolean(object value, BuiltInType sourceType)
        {
            // Arrays are converted element by element through Cast. An element that cannot be
            // converted comes back as DBNull, and unboxing it throws. The calling Cast catches
            // that exception, so the whole array becomes DBNull.
            Array array = value as Array;

            if (array != null)
            {
                bool[] result = new bool[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (bool)Cast(array.GetValue(ii), BuiltInType.Boolean);
                }
                return result;
            }

            switch (sourceType)
            {
                // Numbers become true when nonzero. Strings use XML Boolean syntax, so "true",
                // "false", "1" and "0" are accepted and other text throws.
                case BuiltInType.Boolean: return ((bool)value);
                case BuiltInType.SByte: return (Convert.ToBoolean((SByte)value));
                case BuiltInType.Byte: return (Convert.ToBoolean((Byte)value));
                case BuiltInType.Int16: return (Convert.ToBoolean((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToBoolean((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToBoolean((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToBoolean((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToBoolean((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToBoolean((UInt64)value));
                case BuiltInType.Float: return (Convert.ToBoolean((float)value));
                case BuiltInType.Double: return (Convert.ToBoolean((double)value));
                case BuiltInType.String: return (XmlConvert.ToBoolean((string)value));
            }

            // Source types with no case, such as DateTime, give DBNull, the marker for a failed
            // conversion.
            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a SByte.
        /// </summary>
        private static object ToSByte(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                sbyte[] result = new sbyte[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (sbyte)Cast(array.GetValue(ii), BuiltInType.SByte);
                }
                return result;
            }

            // Conversions are range-checked. Convert throws for values outside -128..127, for
            // example Int32 200, and Cast turns the exception into DBNull. Floating values are
            // rounded to the nearest integer, with halves going to the even neighbour.
            switch (sourceType)
            {
                case BuiltInType.SByte: return ((SByte)value);
                case BuiltInType.Boolean: return (Convert.ToSByte((bool)value));
                case BuiltInType.Byte: return (Convert.ToSByte((Byte)value));
                case BuiltInType.Int16: return (Convert.ToSByte((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToSByte((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToSByte((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToSByte((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToSByte((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToSByte((UInt64)value));
                case BuiltInType.Float: return (Convert.ToSByte((float)value));
                case BuiltInType.Double: return (Convert.ToSByte((double)value));
                case BuiltInType.String: return (XmlConvert.ToSByte((string)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Byte.
        /// </summary>
        private static object ToByte(object value, BuiltInType sourceType)
        {
            // Arrays are refused with an exception, which Cast catches, so casting an array to
            // Byte yields DBNull.
            if (value is Array)
            {
                throw new NotImplementedException("Arrays of Byte not supported. Use ByteString instead."); 
            }

            // Same rules as ToSByte, with the range 0..255. Example: Int16 -1 throws and ends as
            // DBNull.
            switch (sourceType)
            {
                case BuiltInType.Byte: return ((Byte)value);
                case BuiltInType.Boolean: return (Convert.ToByte((bool)value));
                case BuiltInType.SByte: return (Convert.ToByte((SByte)value));
                case BuiltInType.Int16: return (Convert.ToByte((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToByte((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToByte((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToByte((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToByte((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToByte((UInt64)value));
                case BuiltInType.Float: return (Convert.ToByte((float)value));
                case BuiltInType.Double: return (Convert.ToByte((double)value));
                case BuiltInType.String: return (XmlConvert.ToByte((string)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Int16.
        /// </summary>
        private static object ToInt16(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                short[] result = new short[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (short)Cast(array.GetValue(ii), BuiltInType.Int16);
                }
                return result;
            }

            // Example: Double 3.5 gives 4 and 2.5 gives 2, because Convert rounds halves to even.
            // Int32 40000 exceeds the Int16 range, throws, and ends as DBNull.
            switch (sourceType)
            {
                case BuiltInType.Int16: return ((Int16)value);
                case BuiltInType.Boolean: return (Convert.ToInt16((bool)value));
                case BuiltInType.SByte: return (Convert.ToInt16((SByte)value));
                case BuiltInType.Byte: return (Convert.ToInt16((Byte)value));
                case BuiltInType.UInt16: return (Convert.ToInt16((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToInt16((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToInt16((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToInt16((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToInt16((UInt64)value));
                case BuiltInType.Float: return (Convert.ToInt16((float)value));
                case BuiltInType.Double: return (Convert.ToInt16((double)value));
                case BuiltInType.String: return (XmlConvert.ToInt16((string)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Int16.
        /// </summary>
        private static object ToUInt16(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                ushort[] result = new ushort[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (ushort)Cast(array.GetValue(ii), BuiltInType.UInt16);
                }
                return result;
            }

            // Negative sources such as Int16 -1 fall outside the unsigned range, throw, and end as
            // DBNull.
            switch (sourceType)
            {
                case BuiltInType.UInt16: return ((UInt16)value);
                case BuiltInType.Boolean: return (Convert.ToUInt16((bool)value));
                case BuiltInType.SByte: return (Convert.ToUInt16((SByte)value));
                case BuiltInType.Byte: return (Convert.ToUInt16((Byte)value));
                case BuiltInType.Int16: return (Convert.ToUInt16((Int16)value));
                case BuiltInType.Int32: return (Convert.ToUInt16((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToUInt16((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToUInt16((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToUInt16((UInt64)value));
                case BuiltInType.Float: return (Convert.ToUInt16((float)value));
                case BuiltInType.Double: return (Convert.ToUInt16((double)value));
                case BuiltInType.String: return (XmlConvert.ToUInt16((string)value));
                // A StatusCode keeps only the upper 16 bits of CodeBits. Example: CodeBits
                // 0x12340000 gives 0x1234. ToStatusCode reverses this with a left shift of 16.
                case BuiltInType.StatusCode: return (UInt16)(((StatusCode)value).CodeBits >> 16);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to an Int32.
        /// </summary>
        private static object ToInt32(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                int[] result = new int[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (int)Cast(array.GetValue(ii), BuiltInType.Int32);
                }
                return result;
            }

            // Values above Int32.MaxValue, from UInt32, Int64, UInt64 or floating sources, throw
            // and become DBNull. Strings use XML integer syntax, so "42" works but "4.2" or "0x2A"
            // throws.
            switch (sourceType)
            {
                case BuiltInType.Int32: return ((Int32)value);
                case BuiltInType.Boolean: return (Convert.ToInt32((bool)value));
                case BuiltInType.SByte: return (Convert.ToInt32((SByte)value));
                case BuiltInType.Byte: return (Convert.ToInt32((Byte)value));
                case BuiltInType.Int16: return (Convert.ToInt32((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToInt32((UInt16)value));
                case BuiltInType.UInt32: return (Convert.ToInt32((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToInt32((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToInt32((UInt64)value));
                case BuiltInType.Float: return (Convert.ToInt32((float)value));
                case BuiltInType.Double: return (Convert.ToInt32((double)value));
                case BuiltInType.String: return (XmlConvert.ToInt32((string)value));
                case BuiltInType.StatusCode: return Convert.ToInt32(((StatusCode)value).Code);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a UInt32.
        /// </summary>
        private static object ToUInt32(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                uint[] result = new uint[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (uint)Cast(array.GetValue(ii), BuiltInType.UInt32);
                }
                return result;
            }

            // Any negative signed source throws and becomes DBNull. Example: Int32 -5 fails, while
            // Int64 5 gives 5.
            switch (sourceType)
            {
                case BuiltInType.UInt32: return ((UInt32)value);
                case BuiltInType.Boolean: return (Convert.ToUInt32((bool)value));
                case BuiltInType.SByte: return (Convert.ToUInt32((SByte)value));
                case BuiltInType.Byte: return (Convert.ToUInt32((Byte)value));
                case BuiltInType.Int16: return (Convert.ToUInt32((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToUInt32((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToUInt32((Int32)value));
                case BuiltInType.Int64: return (Convert.ToUInt32((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToUInt32((UInt64)value));
                case BuiltInType.Float: return (Convert.ToUInt32((float)value));
                case BuiltInType.Double: return (Convert.ToUInt32((double)value));
                case BuiltInType.String: return (XmlConvert.ToUInt32((string)value));
                case BuiltInType.StatusCode: return Convert.ToUInt32(((StatusCode)value).Code);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Int64.
        /// </summary>
        private static object ToInt64(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                long[] result = new long[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (long)Cast(array.GetValue(ii), BuiltInType.Int64);
                }
                return result;
            }

            // Only UInt64 values above Int64.MaxValue and large floating values can overflow here.
            // Strings follow XML integer syntax.
            switch (sourceType)
            {
                case BuiltInType.Int64: return ((Int64)value);
                case BuiltInType.Boolean: return (Convert.ToInt64((bool)value));
                case BuiltInType.SByte: return (Convert.ToInt64((SByte)value));
                case BuiltInType.Byte: return (Convert.ToInt64((Byte)value));
                case BuiltInType.Int16: return (Convert.ToInt64((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToInt64((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToInt64((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToInt64((UInt32)value));
                case BuiltInType.UInt64: return (Convert.ToInt64((UInt64)value));
                case BuiltInType.Float: return (Convert.ToInt64((float)value));
                case BuiltInType.Double: return (Convert.ToInt64((double)value));
                case BuiltInType.String: return (XmlConvert.ToInt64((string)value));
                case BuiltInType.StatusCode: return Convert.ToInt64(((StatusCode)value).Code);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a UInt64.
        /// </summary>
        private static object ToUInt64(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                ulong[] result = new ulong[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (ulong)Cast(array.GetValue(ii), BuiltInType.UInt64);
                }
                return result;
            }

            // Negative sources of any signed type throw and become DBNull.
            switch (sourceType)
            {
                case BuiltInType.UInt64: return ((UInt64)value);
                case BuiltInType.Boolean: return (Convert.ToUInt64((bool)value));
                case BuiltInType.SByte: return (Convert.ToUInt64((SByte)value));
                case BuiltInType.Byte: return (Convert.ToUInt64((Byte)value));
                case BuiltInType.Int16: return (Convert.ToUInt64((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToUInt64((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToUInt64((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToUInt64((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToUInt64((Int64)value));
                case BuiltInType.Float: return (Convert.ToUInt64((float)value));
                case BuiltInType.Double: return (Convert.ToUInt64((double)value));
                case BuiltInType.String: return (XmlConvert.ToUInt64((string)value));
                case BuiltInType.StatusCode: return Convert.ToUInt64(((StatusCode)value).Code);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Float.
        /// </summary>
        private static object ToFloat(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                float[] result = new float[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (float)Cast(array.GetValue(ii), BuiltInType.Float);
                }
                return result;
            }

            // Double and large integer sources can lose precision, but these conversions do not
            // throw. A Double beyond float range becomes infinity rather than an error, so only
            // the String case can fail.
            switch (sourceType)
            {
                case BuiltInType.Float: return ((float)value);
                case BuiltInType.Boolean: return (Convert.ToSingle((bool)value));
                case BuiltInType.SByte: return (Convert.ToSingle((SByte)value));
                case BuiltInType.Byte: return (Convert.ToSingle((Byte)value));
                case BuiltInType.Int16: return (Convert.ToSingle((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToSingle((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToSingle((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToSingle((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToSingle((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToSingle((UInt64)value));
                case BuiltInType.Double: return (Convert.ToSingle((double)value));
                case BuiltInType.String: return (XmlConvert.ToSingle((string)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Double.
        /// </summary>
        private static object ToDouble(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                double[] result = new double[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (double)Cast(array.GetValue(ii), BuiltInType.Double);
                }
                return result;
            }


            // Every numeric source fits in a double's range, so only the String case can fail.
            // XmlConvert parses invariant XML syntax, where "1.5" works and "1,5" throws.
            switch (sourceType)
            {
                case BuiltInType.Double: return ((double)value);
                case BuiltInType.Boolean: return (Convert.ToDouble((bool)value));
                case BuiltInType.SByte: return (Convert.ToDouble((SByte)value));
                case BuiltInType.Byte: return (Convert.ToDouble((Byte)value));
                case BuiltInType.Int16: return (Convert.ToDouble((Int16)value));
                case BuiltInType.UInt16: return (Convert.ToDouble((UInt16)value));
                case BuiltInType.Int32: return (Convert.ToDouble((Int32)value));
                case BuiltInType.UInt32: return (Convert.ToDouble((UInt32)value));
                case BuiltInType.Int64: return (Convert.ToDouble((Int64)value));
                case BuiltInType.UInt64: return (Convert.ToDouble((UInt64)value));
                case BuiltInType.Float: return (Convert.ToDouble((float)value));
                case BuiltInType.String: return (XmlConvert.ToDouble((string)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a String.
        /// </summary>
        private static object ToString(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                string[] result = new string[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (string)Cast(array.GetValue(ii), BuiltInType.String);
                }
                return result;
            }

            // Numbers and Booleans go through XmlConvert, so the text does not depend on culture.
            // Example: Double 1.5 gives "1.5" and true gives "true".
            switch (sourceType)
            {
                case BuiltInType.String: return ((string)value);
                case BuiltInType.Boolean: return (XmlConvert.ToString((bool)value));
                case BuiltInType.SByte: return (XmlConvert.ToString((SByte)value));
                case BuiltInType.Byte: return (XmlConvert.ToString((Byte)value));
                case BuiltInType.Int16: return (XmlConvert.ToString((Int16)value));
                case BuiltInType.UInt16: return (XmlConvert.ToString((UInt16)value));
                case BuiltInType.Int32: return (XmlConvert.ToString((Int32)value));
                case BuiltInType.UInt32: return (XmlConvert.ToString((UInt32)value));
                case BuiltInType.Int64: return (XmlConvert.ToString((Int64)value));
                case BuiltInType.UInt64: return (XmlConvert.ToString((UInt64)value));
                case BuiltInType.Float: return (XmlConvert.ToString((float)value));
                case BuiltInType.Double: return (XmlConvert.ToString((double)value));
                // The Unspecified mode writes the date without converting it to or from local
                // time.
                case BuiltInType.DateTime: return (XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified));
                case BuiltInType.Guid: return (((Guid)value).ToString());
                case BuiltInType.NodeId: return (((NodeId)value).ToString());
                case BuiltInType.ExpandedNodeId: return (((ExpandedNodeId)value).ToString());
                // Only the text part is kept; the locale is dropped.
                case BuiltInType.LocalizedText: return (((LocalizedText)value).Text);
                case BuiltInType.QualifiedName: return(((QualifiedName)value).ToString());
            }

            return DBNull.Value;
        }


        /// <summary>
        /// Converts a value to a DateTime.
        /// </summary>
        private static object ToDateTime(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                DateTime[] result = new DateTime[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (DateTime)Cast(array.GetValue(ii), BuiltInType.DateTime);
                }
                return result;
            }

            // Only DateTime values and strings in XML date-time form convert. Numbers give DBNull.
            switch (sourceType)
            {
                case BuiltInType.String: return (XmlConvert.ToDateTime((string)value, XmlDateTimeSerializationMode.Unspecified));
                case BuiltInType.DateTime: return ((DateTime)value);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a Guid.
        /// </summary>
        private static object ToGuid(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                Guid[] result = new Guid[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (Guid)Cast(array.GetValue(ii), BuiltInType.Guid);
                }
                return result;
            }

            switch (sourceType)
            {
                case BuiltInType.Guid: return ((Guid)value);
                // The Guid constructor accepts the usual hyphenated and braced text forms. Other
                // text throws, and Cast returns DBNull.
                case BuiltInType.String: return (new Guid((string)value));
                // The Guid constructor needs exactly 16 bytes. Any other length throws, and Cast
                // returns DBNull.
                case BuiltInType.ByteString: return (new Guid((byte[])value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a ByteString.
        /// </summary>
        private static object ToByteString(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                byte[][] result = new byte[array.Length][];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (byte[])Cast(array.GetValue(ii), BuiltInType.ByteString);
                }
                return result;
            }

            // Only Guid and ByteString sources convert. A Guid becomes its 16-byte array form.
            switch (sourceType)
            {
                case BuiltInType.Guid: return ((Guid)value).ToByteArray();
                case BuiltInType.ByteString: return ((byte[])value);
            }

            return DBNull.Value;
        }
    
        /// <summary>
        /// Converts a value to a NodeId.
        /// </summary>
        private static object ToNodeId(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                NodeId[] result = new NodeId[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (NodeId)Cast(array.GetValue(ii), BuiltInType.NodeId);
                }
                return result;
            }

            switch (sourceType)
            {
                case BuiltInType.NodeId: return ((NodeId)value);
                case BuiltInType.ExpandedNodeId: return ((NodeId)(ExpandedNodeId)value);
                // A string is parsed as a NodeId. If parsing throws, Cast returns DBNull.
                case BuiltInType.String: return NodeId.Parse((string)value);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a ExpandedNodeId.
        /// </summary>
        private static object ToExpandedNodeId(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                ExpandedNodeId[] result = new ExpandedNodeId[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (ExpandedNodeId)Cast(array.GetValue(ii), BuiltInType.ExpandedNodeId);
                }
                return result;
            }

            switch (sourceType)
            {
                case BuiltInType.NodeId: return ((ExpandedNodeId)(NodeId)value);
                case BuiltInType.ExpandedNodeId: return ((ExpandedNodeId)value);
                case BuiltInType.String: return ExpandedNodeId.Parse((string)value);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a StatusCode.
        /// </summary>
        private static object ToStatusCode(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                StatusCode[] result = new StatusCode[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (StatusCode)Cast(array.GetValue(ii), BuiltInType.StatusCode);
                }
                return result;
            }

            switch (sourceType)
            {
                case BuiltInType.StatusCode: return ((StatusCode)value);
                // A UInt16 is taken as the upper half of the code, so 0x1234 becomes 0x12340000,
                // the inverse of ToUInt16.
                case BuiltInType.UInt16: return ((StatusCode)(Convert.ToUInt32((UInt16)value) << 16));
                // Negative Int32 or Int64 values cannot become UInt32. Convert throws and the
                // result is DBNull.
                case BuiltInType.Int32: return ((StatusCode)Convert.ToUInt32((Int32)value));
                case BuiltInType.UInt32: return ((StatusCode)(UInt32)value);
                case BuiltInType.Int64: return ((StatusCode)Convert.ToUInt32((Int64)value));
                case BuiltInType.UInt64: return ((StatusCode)Convert.ToUInt32((UInt64)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a QualifiedName.
        /// </summary>
        private static object ToQualifiedName(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                QualifiedName[] result = new QualifiedName[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (QualifiedName)Cast(array.GetValue(ii), BuiltInType.QualifiedName);
                }
                return result;
            }

            switch (sourceType)
            {
                case BuiltInType.QualifiedName: return ((QualifiedName)value);
                // A string is parsed into a QualifiedName. A parse failure ends as DBNull through
                // Cast.
                case BuiltInType.String: return (QualifiedName.Parse((string)value));
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Converts a value to a LocalizedText.
        /// </summary>
        private static object ToLocalizedText(object value, BuiltInType sourceType)
        {
            Array array = value as Array;

            if (array != null)
            {
                LocalizedText[] result = new LocalizedText[array.Length];
                for (int ii = 0; ii < array.Length; ii++)
                {
                    result[ii] = (LocalizedText)Cast(array.GetValue(ii), BuiltInType.LocalizedText);
                }
                return result;
            }

            switch (sourceType)
            {
                case BuiltInType.LocalizedText: return ((LocalizedText)value);
                // A string becomes text with no locale, the reverse of ToString, which keeps only
                // the text.
                case BuiltInType.String: return (new LocalizedText((string)value));
            }

            return DBNull.Value;
        }
        #endregion

        #region Cast Operator Implementation
        /// <summary>
        /// Casts the value to the specified data type.
        /// </summary>
        private static object Cast(object source, BuiltInType targetType)
        {
            // Used for array elements and for the Cast operator, where the source type is not yet
            // known. Unrecognised source types give DBNull before any converter runs.
            BuiltInType sourceType = GetBuiltInType(source);
            
            if (sourceType == BuiltInType.Null)
            {
                return DBNull.Value;
            }

            return Cast(source, sourceType, targetType);
        }
        
        /// <summary>
        /// Casts the value to the specified data type.
        /// </summary>
        private static object Cast(object source, BuiltInType sourceType, BuiltInType targetType)
        {                                                                          
            if (source == null)
            {
                return DBNull.Value;
            }

            // A Variant is unwrapped and its inner value is reclassified, because the sourceType
            // passed in says nothing about the contained value.
            if (source is Variant)
            {
                return Cast(((Variant)source).Value, targetType);
            }

            // Any exception from a converter, such as overflow, bad format or a refused array, is
            // traced and turned into DBNull. A failed conversion therefore never escapes into
            // filter evaluation.
            try
            {
                // Target types without a case, for example Variant, ExtensionObject or
                // Enumeration, fall through to DBNull.
                switch (targetType)
                {
                    case BuiltInType.Boolean:       return ToBoolean(source, sourceType);
                    case BuiltInType.SByte:         return ToSByte(source, sourceType);
                    case BuiltInType.Byte:          return ToByte(source, sourceType);
                    case BuiltInType.Int16:         return ToInt16(source, sourceType);
                    case BuiltInType.UInt16:        return ToUInt16(source, sourceType);
                    case BuiltInType.Int32:         return ToInt32(source, sourceType);
                    case BuiltInType.UInt32:        return ToUInt32(source, sourceType);
                    case BuiltInType.Int64:         return ToInt64(source, sourceType);
                    case BuiltInType.UInt64:        return ToUInt64(source, sourceType);
                    case BuiltInType.Float:         return ToFloat(source, sourceType);
                    case BuiltInType.Double:        return ToDouble(source, sourceType);
                    case BuiltInType.String:        return ToString(source, sourceType);
                    case BuiltInType.DateTime:      return ToDateTime(source, sourceType);
                    case BuiltInType.Guid:          return ToGuid(source, sourceType);
                    case BuiltInType.ByteString:    return ToByteString(source, sourceType);
                    case BuiltInType.NodeId:        return ToNodeId(source, sourceType);
                    case BuiltInType.ExpandedNodeId:return ToExpandedNodeId(source, sourceType);
                    case BuiltInType.StatusCode:    return ToStatusCode(source, sourceType);
                    case BuiltInType.QualifiedName: return ToQualifiedName(source, sourceType);
                    case BuiltInType.LocalizedText: return ToLocalizedText(source, sourceType);
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerInternalModuleInfo>.Error(e, "Error converting a {1} (Value={0}) to {2}.", source, sourceType, targetType);
            }

            return DBNull.Value;
        }
        #endregion

        #region Filter Operator Implementation

        /// <summary>
        /// The implementation of the And operator.
        /// </summary>
        private static bool? And(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // Three-valued AND, where null means unknown; any operand that is not a Boolean also
            // reads as unknown. Example: false with anything gives false, true with null gives
            // null, and true with true gives true.
            FilterOperand[] operands = GetOperands(element, 2);

            bool? operand1 = GetValue(context, operands[0], filter, target) as bool?;

            // Returning here skips the second operand, so a nested element in that position is not
            // evaluated when the first operand is false.
            if (operand1 == false)
            {
                return false;
            }

            bool? operand2 = GetValue(context, operands[1], filter, target) as bool?;

            // With an unknown first operand, a false second operand still decides the result;
            // otherwise the result stays unknown.
            if (operand1 == null)
            {
                if (operand2 == false)
                {
                    return false;
                }

                return null;
            }

            if (operand2 == null)
            {
                if (operand1 == false)
                {
                    return false;
                }

                return null;
            }

            return (operand1.Value && operand2.Value);
        }

        /// <summary>
        /// The implementation of the Or operator.
        /// </summary>
        private static bool? Or(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // Three-valued OR, with non-Boolean operands read as unknown. Example: true with
            // anything gives true, false with null gives null, and false with false gives false.
            FilterOperand[] operands = GetOperands(element, 2);

            bool? operand1 = GetValue(context, operands[0], filter, target) as bool?;

            // A true first operand decides the result without evaluating the second.
            if (operand1 == true)
            {
                return true;
            }

            bool? operand2 = GetValue(context, operands[1], filter, target) as bool?;

            if (operand2 == true)
            {
                return true;
            }

            // With no true operand, any unknown operand makes the result unknown; otherwise both
            // operands are false.
            if (operand1 == null || operand2 == null)
            {
                return null;
            }

            return (operand1.Value || operand2.Value);
        }

        /// <summary>
        /// The implementation of the Not operator.
        /// </summary>
        private static bool? Not(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 1);

            bool? operand1 = GetValue(context, operands[0], filter, target) as bool?;

            // Unknown stays unknown; a non-Boolean operand also reads as unknown.
            if (operand1 == null)
            {
                return null;
            }

            return !operand1;
        }

        /// <summary>
        /// The implementation of the Equals operator.
        /// </summary>
        private static bool Equals(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // Returns a plain bool, so unlike the ordering operators an unconvertible pair gives
            // false rather than null. Example: Int32 5 and Double 5.0 both become 5.0 and match.
            // Int32 5 and String "5" turn the string into Int32 5, which also matches.
            FilterOperand[] operands = GetOperands(element, 2);

            object operand1 = GetValue(context, operands[0], filter, target);
            object operand2 = GetValue(context, operands[1], filter, target);

            DoImplicitConversion(ref operand1, ref operand2);

            return IsEqual(operand1, operand2);
        }

        /// <summary>
        /// The implementation of the GreaterThan operator.
        /// </summary>
        private static bool? GreaterThan(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 2);

            object operand1 = GetValue(context, operands[0], filter, target);
            object operand2 = GetValue(context, operands[1], filter, target);

            DoImplicitConversion(ref operand1, ref operand2);

            // Values that are not IComparable after conversion, such as null or the DBNull from a
            // failed conversion, give an unknown result. Example: a DateTime against an Int32 has
            // precedence 0, is cast to Int32, has no converter case, becomes DBNull, and the
            // result is null.
            if (operand1 is IComparable && operand2 is IComparable)
            {
                // CompareTo is called on the first operand, so the result reads as operand1 >
                // operand2.
                return (((IComparable)operand1).CompareTo(operand2) > 0);
            }

            return null;
        }
        
        /// <summary>
        /// The implementation of the GreaterThanOrEqual operator.
        /// </summary>
        private static bool? GreaterThanOrEqual(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 2);

            object operand1 = GetValue(context, operands[0], filter, target);
            object operand2 = GetValue(context, operands[1], filter, target);

            DoImplicitConversion(ref operand1, ref operand2);

            // Uses the same conversion and unknown rules as GreaterThan; only the comparison sign
            // differs.
            if (operand1 is IComparable && operand2 is IComparable)
            {
                return (((IComparable)operand1).CompareTo(operand2) >= 0);
            }

            return null;
        }
        
        /// <summary>
        /// The implementation of the LessThan operator.
        /// </summary>
        private static bool? LessThan(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 2);

            object operand1 = GetValue(context, operands[0], filter, target);
            object operand2 = GetValue(context, operands[1], filter, target);

            DoImplicitConversion(ref operand1, ref operand2);

            // Uses the same conversion and unknown rules as GreaterThan; true when operand1 sorts
            // before operand2.
            if (operand1 is IComparable && operand2 is IComparable)
            {
                return (((IComparable)operand1).CompareTo(operand2) < 0);
            }

            return null;
        }

        /// <summary>
        /// The implementation of the LessThanOrEqual operator.
        /// </summary>
        private static bool? LessThanOrEqual(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 2);

            object operand1 = GetValue(context, operands[0], filter, target);
            object operand2 = GetValue(context, operands[1], filter, target);

            DoImplicitConversion(ref operand1, ref operand2);

            // Uses the same conversion and unknown rules as GreaterThan; true when operand1 sorts
            // before or equal to operand2.
            if (operand1 is IComparable && operand2 is IComparable)
            {
                return (((IComparable)operand1).CompareTo(operand2) <= 0);
            }

            return null;
        }

        /// <summary>
        /// The implementation of the Between operator.
        /// </summary>
        private static bool? Between(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // Tests operand1 >= operand2 (lower bound) and operand1 <= operand3 (upper bound),
            // converting operand1 separately against each bound. Example: Int32 5 with bounds
            // Double 1.0 and Int32 10 becomes 5.0 for the first test, stays 5 for the second, and
            // the result is true.
            FilterOperand[] operands = GetOperands(element, 3);

            object operand1 = GetValue(context, operands[0], filter, target);
            object operand2 = GetValue(context, operands[1], filter, target);
            object operand3 = GetValue(context, operands[2], filter, target);

            // The original operand1 is copied before each conversion, so converting it for the
            // lower bound does not change the value compared with the upper bound.
            object value1 = operand1;
            object value2;

            DoImplicitConversion(ref value1, ref operand2);
            bool? overallResult = null;

            if (value1 is IComparable && operand2 is IComparable)
            {
                // A value below the lower bound decides false at once, without comparing against
                // the upper bound.
                if (((IComparable)value1).CompareTo(operand2) < 0)
                {
                    return false;
                }

                overallResult = true;
            }

            value2 = operand1;
            DoImplicitConversion(ref value2, ref operand3);

            if (value2 is IComparable && operand3 is IComparable)
            {
                if (((IComparable)value2).CompareTo(operand3) > 0)
                {
                    return false;
                }

                return (overallResult != null);
            }

            return null;
        }

        /// <summary>
        /// The implementation of the InList operator.
        /// </summary>
        private static bool? InList(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // Passes 0 to accept any count. Validation makes sure there is a value and at least
            // one candidate.
            FilterOperand[] operands = GetOperands(element, 0);
            object operand = GetValue(context, operands[0], filter, target);

            for (int ii = 1; ii < operands.Length; ii++)
            {
                // The tested value is copied fresh for each candidate, so converting it for one
                // candidate does not change the value used against the next. Example: Int32 3
                // against Double 3.5 and then Int32 3 first compares 3.0 with 3.5, then compares 3
                // with 3 and returns true.
                object value1 = operand;
                object value2 = GetValue(context, operands[ii], filter, target);

                DoImplicitConversion(ref value1, ref value2);

                if (IsEqual(value1, value2))
                {
                    return true;
                }
            }

            // No match gives false, never null, even when some candidates could not be converted.
            return false;
        }

        /// <summary>
        /// The implementation of the Like operator.
        /// </summary>
        private static bool Like(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // No conversion is applied. Both operands must already be strings, and any other
            // value, such as a number, null or DBNull, gives false.
            FilterOperand[] operands = GetOperands(element, 2);

            string operand1 = GetValue(context, operands[0], filter, target) as string;
            string operand2 = GetValue(context, operands[1], filter, target) as string;

            if (operand1 == null || operand2 == null)
            {
                return false;
            }

            // operand1 is the text being tested and operand2 the pattern.
            return Match(operand1, operand2);
        }

        /// <summary>
        /// The implementation of the IsNull operator.
        /// </summary>
        private static bool IsNull(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 1);
            object operand = GetValue(context, operands[0], filter, target);

            // DBNull counts as null, so the result of a failed Cast element tests as null.
            if (operand == null || operand == DBNull.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The implementation of the Cast operator.
        /// </summary>
        private static object Cast(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            // The first operand is the value and the second a NodeId naming the target data type,
            // usually given as a literal.
            FilterOperand[] operands = GetOperands(element, 2);

            object value = GetValue(context, operands[0], filter, target);

            if (value == null)
            {
                // A missing value, or a second operand that is not a NodeId, gives null. A NodeId
                // that is not a built-in type gives DBNull from the inner Cast.
                return null;
            }

            NodeId targetTypeId = GetValue(context, operands[1], filter, target) as NodeId;

            if (targetTypeId == null)
            {
                return null;
            }

            BuiltInType targetType = GetBuiltInType(targetTypeId);

            // The result is the converted value rather than a Boolean, so a Cast element feeds
            // another operator through an ElementOperand. At the root, the public Evaluate rejects
            // the event.
            return Cast(value, targetType);
        }
    
        /// <summary>
        /// The implementation of the OfType operator.
        /// </summary>
        private static bool OfType(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            FilterOperand[] operands = GetOperands(element, 1);

            // The operand must evaluate to a NodeId, normally from a literal. Any other value
            // gives false.
            NodeId typeId = GetValue(context, operands[0], filter, target) as NodeId;

            if (typeId == null || target == null)
            {
                return false;
            }

            try
            {
                // Asks the request's type table whether the event's type is typeId or derives from
                // it.
                return context.TypeTable.IsTypeOf(target.EventType, typeId);
            }
            catch
            {
                // A failed type lookup counts as "not of the type" instead of aborting the whole
                // evaluation.
                return false;
            }
        }

        /// <summary>
        /// The implementation of the InView operator.
        /// </summary>
        private static bool InView(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            return false;
        }
    
        /// <summary>
        /// The implementation of the RelatedTo operator.
        /// </summary>
        private static bool RelatedTo(RequestContext context, ContentFilter filter, GenericEvent target, ContentFilterElement element)
        {
            return RelatedTo(context, filter, target, element, null);
        }

        /// <summary>
        /// The implementation of the RelatedTo operator.
        /// </summary>
        private static bool RelatedTo(
            RequestContext context,
            ContentFilter filter,
            GenericEvent target,
            ContentFilterElement element,
            NodeId intermediateNodeId)
        {
            return false;
        }
        #endregion
    }
}
