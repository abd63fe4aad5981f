using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditCancelEventModel Class
    #if (!OPCUA_EXCLUDE_AuditCancelEventModel)

    /// <summary>
    /// A client object for the AuditCancelEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2078U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditCancelEventModel : AuditSessionEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the RequestHandle.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.UInt32 RequestHandle { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditCancelEventModel"/> class.
        /// </summary>
        public AuditCancelEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditCancelEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditCancelEventModel(AuditCancelEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.RequestHandle = template.RequestHandle;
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
                        
            if (m_FieldHandles.RequestHandle == 0)
            {
                m_FieldHandles.RequestHandle = e.Manager.CreateFieldHandle("RequestHandle");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.RequestHandle))
            {
                e.Set(m_FieldHandles.RequestHandle, this.RequestHandle);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 RequestHandle;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
