using System;
using System.Reflection;
using NormeTra.UaBase;
using TypeInfo = NormeTra.UaBase.TypeInfo;

namespace NormeTra.UaServer
{
    #region AuditHistoryEventDeleteEventModel Class
    #if (!OPCUA_EXCLUDE_AuditHistoryEventDeleteEventModel)

    /// <summary>
    /// A client object for the AuditHistoryEventDeleteEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 3022U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditHistoryEventDeleteEventModel : AuditHistoryDeleteEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the EventIds.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.Byte[][] EventIds { get; set; }
        
        /// <summary>
        /// Gets or sets the OldValues.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.HistoryEventFieldList OldValues { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryEventDeleteEventModel"/> class.
        /// </summary>
        public AuditHistoryEventDeleteEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryEventDeleteEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditHistoryEventDeleteEventModel(AuditHistoryEventDeleteEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;

                this.EventIds = template.EventIds == null ? null : template.EventIds.Clone() as System.Byte[][];
                this.OldValues = template.OldValues == null ? null : template.OldValues.Clone() as NormeTra.UaBase.HistoryEventFieldList;
            }
        }
                
        /// <summary>
        /// Updates the event.
        /// </summary>
        /// <param name="e">The eventInstance.</param>
        public override void UpdateEvent(GenericEvent e)
        {
            // update base event first
            base.UpdateEvent(e);
            
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
                        
            if (m_FieldHandles.EventIds == 0)
            {
                m_FieldHandles.EventIds = e.Manager.CreateFieldHandle("EventIds");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.EventIds))
            {
                e.Set(m_FieldHandles.EventIds, new Variant((object)this.EventIds, (TypeInfo)null));
            }
                        
            if (m_FieldHandles.OldValues == 0)
            {
                m_FieldHandles.OldValues = e.Manager.CreateFieldHandle("OldValues");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.OldValues))
            {
                e.Set(m_FieldHandles.OldValues, new Variant((IEncodeable)this.OldValues));
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 EventIds;
            public Int32 OldValues;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
