using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditSecurityEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2058u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditSecurityEventModel : AuditEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditSecurityEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditSecurityEventModel(AuditSecurityEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;
		}
		#endregion

		#region Public Properties
		#endregion
		#region Event Update Methods
		/// <summary>
		/// Updates a generic event.
		/// </summary>
		public override void UpdateEvent(GenericEvent e)
		{
            // This type adds no fields; the audit fields are written by the base.
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
		}
		#endregion
	}
}
