#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using NormeTra.UaBase;
using NormeTra.UaServer;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// A generic class for events of a specific event type.
    /// </summary>
    public class GenericEvent
    {
        #region Private Fields
        /// <summary>
        /// Resolves browse paths to numeric handles and supplies namespace URIs.
        /// </summary>
        private FilterManager m_manager;
        /// <summary>
        /// Field values keyed by handle. Only handles greater than 0 are ever stored.
        /// </summary>
        private Dictionary<int, Variant> m_fields;
        #endregion
        
        #region Constructors
        /// <summary>
        /// Initializes the object with the specified event type.
        /// </summary>
        public GenericEvent(FilterManager manager)
        {
            if (manager == null)
            {
                // Every Set, Get and ToPath call depends on the manager, so it is required here.
                throw new ArgumentNullException("manager");
            }

            m_manager = manager;
            m_fields = new Dictionary<int,Variant>();
        }
        #endregion
        
        #region Public Properties
        /// <summary>
        /// An identifier for a specific occurrence of an event.
        /// </summary>
        public byte[] EventId { get; set; }

        /// <summary>
        /// The identifier for the event.
        /// </summary>
        public NodeId EventType { get; set; }

        /// <summary>
        /// The source of the event.
        /// </summary>
        public NodeId SourceNode { get; set; }

        /// <summary>
        /// The time the event occurred.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Gets or sets the model used to control access to the event.
        /// </summary>
        public INodeAccessInfo NodeAccessInfo { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the common event fields.
        /// </summary>
        public void Initialize(
            byte[] eventId,
            ExpandedNodeId eventType,
            NodeId sourceNode,
            string sourceName,
            EventSeverity severity, 
            LocalizedText message)
        {
            // Defaults apply when an argument is null: a new GUID EventId, BaseEventType, and the
            // Server object as source.
            EventId = (!ByteString.IsNull(eventId)) ? eventId : Guid.NewGuid().ToByteArray();
            // The expanded id is resolved against the manager's namespace table to get a local
            // NodeId.
            EventType = (!NodeId.IsNull(eventType)) ? ExpandedNodeId.ToNodeId(eventType, m_manager.NamespaceUris) : ObjectTypeIds.BaseEventType;
            SourceNode = (!NodeId.IsNull(sourceNode)) ? sourceNode : ObjectIds.Server;
            // Only the local copy is defaulted, because the event has no SourceName property. The
            // value is kept only in the field table.
            sourceName = (!String.IsNullOrEmpty(sourceName)) ? sourceName : "Server";
            Time = DateTime.UtcNow;
                        
            Set("EventId", (Variant)EventId);
            Set("EventType", (Variant)EventType);
            Set("SourceNode", (Variant)SourceNode);
            Set("SourceName", (Variant)sourceName);
            // ReceiveTime is given the same value as Time, so both fields are equal here.
            Set("Time", (Variant)Time);
            Set("ReceiveTime", (Variant)Time);
            Set("Message", (Variant)message);
            // The severity enum is narrowed through Int32 to UInt16 to match the Severity field
            // type.
            Set("Severity", (Variant)(UInt16)(Int32)severity);
        }
                                
        /// <summary>
        /// Sets the value of a field using its numeric handle.
        /// </summary>
        public void Set(int handle, IEncodeable value)
        {
            // A handle of 0 or below is ignored silently, so setting an unknown field is a no-op.
            if (handle > 0)
            {
                m_fields[handle] = new Variant(value);
            }
        }
        
        /// <summary>
        /// Sets the value of a field using its numeric handle.
        /// </summary>
        public void Set(int handle, Variant value)
        {
            if (handle > 0)
            {
                m_fields[handle] = value;
            }
        }
        
        /// <summary>
        /// Sets the value of a field using its browse path.
        /// </summary>
        public void Set(string browsePath, IEncodeable value)
        {
            // The path is resolved on every call. A path with no handle (0 or below) drops the
            // value.
            int handle = m_manager.GetFieldHandle(browsePath);

            if (handle > 0)
            { 
                m_fields[handle] = new Variant(value);
            }
        }
        
        /// <summary>
        /// Sets the value of a field using its browse path.
        /// </summary>
        public void Set(string browsePath, Variant value)
        {
            int handle = m_manager.GetFieldHandle(browsePath);

            if (handle > 0)
            { 
                m_fields[handle] = value;
            }
        }

        /// <summary>
        /// Converts browse names into a formatted path.
        /// </summary>
        public string ToPath(params AbsoluteName[] browseNames)
        {
            return AbsoluteName.ToString(browseNames, m_manager.NamespaceUris);
        }
        
        /// <summary>
        /// Converts browse names into a formatted path.
        /// </summary>
        public string ToPath(params QualifiedName[] browseNames)
        {
            // A null or empty array gives an empty string.
            string path = string.Empty;
            
            if (browseNames != null && browseNames.Length > 0)
            {
                // The first name is used even if it is null, while null names after it are
                // skipped.
                path = browseNames[0].ToString();
                
                if (browseNames.Length > 1)
                {
                    StringBuilder buffer = new StringBuilder();

                    buffer.Append(path);

                    for (int ii = 1; ii < browseNames.Length; ii++)
                    {
                        if (QualifiedName.IsNull(browseNames[ii]))
                        {
                            continue;
                        }

                        // buffer always holds the first name here. Unless that name formats as
                        // empty, each later name is preceded by "/". For example, "A", null, "B"
                        // gives "A/B".
                        if (buffer.Length > 0)
                        {
                            buffer.Append("/");
                        }

                        buffer.Append(browseNames[ii].ToString());
                    }
                    
                    path = buffer.ToString();
                }
            }   
            
            return path;
        }
        
        /// <summary>
        /// Converts browse paths into a formatted path.
        /// </summary>
        public string ToPath(params string[] browseNames)
        {
            string path = string.Empty;
            
            if (browseNames != null && browseNames.Length > 0)
            {
                // The first entry is copied as is. If it is null, the result is null when it is
                // the only entry, and otherwise the path starts without it.
                path = browseNames[0];
                
                if (browseNames.Length > 1)
                {
                    StringBuilder buffer = new StringBuilder();

                    buffer.Append(path);

                    for (int ii = 1; ii < browseNames.Length; ii++)
                    {
                        // Null or empty segments after the first are skipped, so "A", "", "B"
                        // gives "A/B".
                        if (String.IsNullOrEmpty(browseNames[ii]))
                        {
                            continue;
                        }

                        if (buffer.Length > 0)
                        {
                            buffer.Append("/");
                        }

                        buffer.Append(browseNames[ii].ToString());
                    }
                    
                    path = buffer.ToString();
                }
            }   
            
            return path;
        }

        /// <summary>
        /// Gets the value of a field in the event.
        /// </summary>
        public Variant Get(params AbsoluteName[] browseNames)
        {
            // Missing, unsubscribed or unknown fields all give Variant.Null, so the result cannot
            // tell them apart.
            int handle = m_manager.GetFieldHandle(ToPath(browseNames));
            
            Variant value;
            
            if (handle > 0 && m_fields.TryGetValue(handle, out value))
            {
                return value;
            }
            
            return Variant.Null;
        }
        
        /// <summary>
        /// Gets the value of a field in the event.
        /// </summary>
        public Variant Get(params QualifiedName[] browseNames)
        {
            int handle = m_manager.GetFieldHandle(ToPath(browseNames));
            
            Variant value;
            
            if (handle > 0 && m_fields.TryGetValue(handle, out value))
            {
                return value;
            }
            
            return Variant.Null;
        }
        
        /// <summary>
        /// Gets the value of a field in the event.
        /// </summary>
        public Variant Get(params string[] browseNames)
        {
            int handle = m_manager.GetFieldHandle(ToPath(browseNames));
            
            Variant value;
            
            if (handle > 0 && m_fields.TryGetValue(handle, out value))
            {
                return value;
            }
            
            return Variant.Null;
        }
                
        /// <summary>
        /// Gets the value of a field in the event.
        /// </summary>
        public Variant Get(int handle)
        {
            Variant value;
            
            // No handle check is needed here, because keys of 0 or below are never stored.
            if (m_fields.TryGetValue(handle, out value))
            {
                return value;
            }
            
            return Variant.Null;
        }
        
        /// <summary>
        /// Gets the value of a field in the event.
        /// </summary>
        public Variant Get(SimpleAttributeOperand clause)
        {
            // The handle is read from an OptimizedOperand attached to the clause's UserData. An
            // operand without one always returns Variant.Null.
            OptimizedOperand symbolicId = clause.UserData as OptimizedOperand;
            
            if (symbolicId != null)
            { 
                Variant value;
                
                if (m_fields.TryGetValue(symbolicId.Handle, out value))
                {
                    return value;
                }
            }
            
            return Variant.Null;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the filter manager for the event.
        /// </summary>
        public FilterManager Manager
        {
            get { return m_manager; }
        }
        #endregion
    } 
}
