/*
 * Holds the TransitionNumber of an audit event type with node 11856 in the standard OPC UA
 * namespace and writes it into a GenericEvent. UpdateEvent first lets AuditUpdateStateEventModel
 * fill the inherited fields. It then gets an integer handle for TransitionNumber from the event's
 * manager, reusing it once created, and sets the value only when that field is subscribed. The
 * handle cache is a FieldHandle object that copies made through the template constructor share
 * with their template.
 */
namespace NormeTra.UaServer
{
    #region Using Directives
    using System;

    using NormeTra.UaBase;
    #endregion
    
    #region AuditProgramTransitionEventModel Class
    [UaTypeDefinitionAttribute(
        NodeId=11856,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditProgramTransitionEventModel : AuditUpdateStateEventModel
    {
        /// <summary>
        /// Handle cache for the fields this class level adds; it stays null until the first
        /// UpdateEvent unless a template supplied one.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public AuditProgramTransitionEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public AuditProgramTransitionEventModel(AuditProgramTransitionEventModel template) :
            base(template)
        {
            // Only the reference is copied, so handles that either instance creates later are seen
            // by both; if the template had no cache yet, each instance builds its own on first
            // use.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                TransitionNumber = template.TransitionNumber;
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public UInt32 TransitionNumber { get; set; }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            base.UpdateEvent(e);

            // initialize handlers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            #region TransitionNumber
            // Zero means no handle has been requested yet; after CreateFieldHandle returns one,
            // every later call reuses it.
            if (m_FieldHandles.TransitionNumber == 0)
            {
                m_FieldHandles.TransitionNumber = e.Manager.CreateFieldHandle("TransitionNumber");
            }

            // Fields that no subscriber asked for are skipped, so the event carries only requested
            // values.
            if (e.Manager.IsSubscribed(m_FieldHandles.TransitionNumber))
            {
                e.Set(m_FieldHandles.TransitionNumber, TransitionNumber);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Holds one integer per added field; C# starts each at zero, which UpdateEvent reads as
        /// not yet created.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int TransitionNumber;
        }
    }
    #endregion
}
