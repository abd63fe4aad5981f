using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditUpdateEventModel Class
    #if (!OPCUA_EXCLUDE_AuditUpdateEventModel)

    /// <summary>
    /// A client object for the AuditUpdateEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2099U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditUpdateEventModel : AuditEventModel
    {
        #region Public Properties
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditUpdateEventModel"/> class.
        /// </summary>
        public AuditUpdateEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditUpdateEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditUpdateEventModel(AuditUpdateEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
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
        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
