using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditCertificateExpiredEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2085u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditCertificateExpiredEventModel : AuditCertificateEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditCertificateExpiredEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditCertificateExpiredEventModel(AuditCertificateExpiredEventModel template) : base(template)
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
            // This type adds no fields; the certificate and audit fields come from the base
            // classes.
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
