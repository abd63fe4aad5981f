using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditUrlMismatchEventModel Class
    #if (!OPCUA_EXCLUDE_AuditUrlMismatchEventModel)

    /// <summary>
    /// A client object for the AuditUrlMismatchEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2748U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditUrlMismatchEventModel : AuditCreateSessionEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the EndpointUrl.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.String EndpointUrl { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditUrlMismatchEventModel"/> class.
        /// </summary>
        public AuditUrlMismatchEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditUrlMismatchEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditUrlMismatchEventModel(AuditUrlMismatchEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.EndpointUrl = template.EndpointUrl == null ? null : template.EndpointUrl.Clone() as System.String;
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
                        
            if (m_FieldHandles.EndpointUrl == 0)
            {
                m_FieldHandles.EndpointUrl = e.Manager.CreateFieldHandle("EndpointUrl");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.EndpointUrl))
            {
                e.Set(m_FieldHandles.EndpointUrl, this.EndpointUrl);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 EndpointUrl;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
