/*
 * Models an audit event for deleting or modifying raw history values, holding the time range, a
 * modified-delete flag and the old values, and writes them into a GenericEvent. System is imported
 * for DateTime. Template copies duplicate the values, give OldValues a fresh array, and share the
 * handle cache. In UpdateEvent the base chain runs first, then each of the four fields gets a
 * handle on first use and is written only when subscribed.
 */
using System;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditHistoryRawModifyDeleteEventModel Class
    [UaTypeDefinition(NodeId = 3014U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditHistoryRawModifyDeleteEventModel : AuditHistoryDeleteEventModel
    {
        #region Constructors
        public AuditHistoryRawModifyDeleteEventModel() : this(null)
        {
        }

        public AuditHistoryRawModifyDeleteEventModel(AuditHistoryRawModifyDeleteEventModel template)
            : base(template)
        {
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // DateTime and bool are value types, so these assignments are full copies.
                this.EndTime = template.EndTime;
                this.IsDeleteModified = template.IsDeleteModified;
                // The new array refers to the same DataValue objects as the template's array.
                this.OldValues = (template.OldValues == null)?null:template.OldValues.Clone() as DataValue[];
                this.StartTime = template.StartTime;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public DateTime EndTime { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public bool IsDeleteModified { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public DataValue[] OldValues { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public DateTime StartTime { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int EndTime {get; set;}
            public int IsDeleteModified {get; set;}
            public int OldValues {get; set;}
            public int StartTime {get; set;}
        }
        #endregion

        #region Public Methods
        /// <summary>Used to update an event with the field values stored in the object.</summary>
        public override void UpdateEvent(GenericEvent e)
        {
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
            // As with the other fields, 0 marks a handle that has not been requested yet.
            if (m_FieldHandles.EndTime == 0) {m_FieldHandles.EndTime = e.Manager.CreateFieldHandle("EndTime");}
            if (e.Manager.IsSubscribed(m_FieldHandles.EndTime))
            {
                // An unset DateTime defaults to DateTime.MinValue, and that value is written when
                // EndTime is subscribed.
                e.Set(m_FieldHandles.EndTime, (Variant)EndTime);
            }
            if (m_FieldHandles.IsDeleteModified == 0) {m_FieldHandles.IsDeleteModified = e.Manager.CreateFieldHandle("IsDeleteModified");}
            if (e.Manager.IsSubscribed(m_FieldHandles.IsDeleteModified))
            {
                e.Set(m_FieldHandles.IsDeleteModified, (Variant)IsDeleteModified);
            }
            if (m_FieldHandles.OldValues == 0) {m_FieldHandles.OldValues = e.Manager.CreateFieldHandle("OldValues");}
            if (e.Manager.IsSubscribed(m_FieldHandles.OldValues))
            {
                // The array goes through the Variant constructor, while the scalars above use
                // casts.
                e.Set(m_FieldHandles.OldValues, new Variant(OldValues));
            }
            if (m_FieldHandles.StartTime == 0) {m_FieldHandles.StartTime = e.Manager.CreateFieldHandle("StartTime");}
            if (e.Manager.IsSubscribed(m_FieldHandles.StartTime))
            {
                // StartTime is written last; the field order here follows the declaration order
                // and has no dependency between fields.
                e.Set(m_FieldHandles.StartTime, (Variant)StartTime);
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
