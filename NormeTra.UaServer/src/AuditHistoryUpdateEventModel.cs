using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditHistoryUpdateEventModel Class
    #if (!OPCUA_EXCLUDE_AuditHistoryUpdateEventModel)

    /// <summary>
    /// A client object for the AuditHistoryUpdateEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2104U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditHistoryUpdateEventModel : AuditUpdateEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the ParameterDataTypeId.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.NodeId ParameterDataTypeId { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryUpdateEventModel"/> class.
        /// </summary>
        public AuditHistoryUpdateEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryUpdateEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditHistoryUpdateEventModel(AuditHistoryUpdateEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.ParameterDataTypeId = template.ParameterDataTypeId == null ? null : template.ParameterDataTypeId.Clone() as NormeTra.UaBase.NodeId;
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
                        
            if (m_FieldHandles.ParameterDataTypeId == 0)
            {
                m_FieldHandles.ParameterDataTypeId = e.Manager.CreateFieldHandle("ParameterDataTypeId");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.ParameterDataTypeId))
            {
                e.Set(m_FieldHandles.ParameterDataTypeId, this.ParameterDataTypeId);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 ParameterDataTypeId;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
