using System;
using System.Reflection;
using NormeTra.UaBase;
using TypeInfo = NormeTra.UaBase.TypeInfo;

namespace NormeTra.UaServer
{
    #region AuditHistoryAtTimeDeleteEventModel Class
    #if (!OPCUA_EXCLUDE_AuditHistoryAtTimeDeleteEventModel)

    /// <summary>
    /// A client object for the AuditHistoryAtTimeDeleteEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 3019U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditHistoryAtTimeDeleteEventModel : AuditHistoryDeleteEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the OldValues.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.DataValue[] OldValues { get; set; }
        
        /// <summary>
        /// Gets or sets the ReqTimes.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.DateTime[] ReqTimes { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryAtTimeDeleteEventModel"/> class.
        /// </summary>
        public AuditHistoryAtTimeDeleteEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryAtTimeDeleteEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditHistoryAtTimeDeleteEventModel(AuditHistoryAtTimeDeleteEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.OldValues = template.OldValues == null ? null : template.OldValues.Clone() as NormeTra.UaBase.DataValue[];
                this.ReqTimes = template.ReqTimes == null ? null : template.ReqTimes.Clone() as System.DateTime[];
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
                        
            if (m_FieldHandles.OldValues == 0)
            {
                m_FieldHandles.OldValues = e.Manager.CreateFieldHandle("OldValues");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.OldValues))
            {
                e.Set(m_FieldHandles.OldValues, new Variant((object)this.OldValues, (TypeInfo)null));
            }
                        
            if (m_FieldHandles.ReqTimes == 0)
            {
                m_FieldHandles.ReqTimes = e.Manager.CreateFieldHandle("ReqTimes");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.ReqTimes))
            {
                e.Set(m_FieldHandles.ReqTimes, new Variant((object)this.ReqTimes, (TypeInfo)null));
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 OldValues;
            public Int32 ReqTimes;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
