using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditCertificateEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2080u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditCertificateEventModel : AuditSecurityEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditCertificateEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditCertificateEventModel(AuditCertificateEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// The certificate bytes are copied into a new array, so changing the template's
				// array does not affect this one.
				Certificate = (template.Certificate == null)?null:template.Certificate.Clone() as byte[];
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the Certificate Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public byte[] Certificate
		{
			get; set;
		}
		#endregion
		#region Event Update Methods
		/// <summary>
		/// Updates a generic event.
		/// </summary>
		public override void UpdateEvent(GenericEvent e)
		{
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            // The handle is created once, on the first event with an empty cache.
            if (m_FieldHandles.Certificate == 0)
            {
                m_FieldHandles.Certificate = e.Manager.CreateFieldHandle("Certificate");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Certificate))
            {
                // The byte array is set directly, not wrapped in a Variant as the array-of-item
                // fields are.
                e.Set(m_FieldHandles.Certificate, Certificate);
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
			public int Certificate;
		}
		#endregion
	}
}
