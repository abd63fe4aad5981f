using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditCertificateDataMismatchEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2082u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditCertificateDataMismatchEventModel : AuditCertificateEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditCertificateDataMismatchEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditCertificateDataMismatchEventModel(AuditCertificateDataMismatchEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// Both strings are cloned when present; null stays null.
				InvalidHostname = (template.InvalidHostname == null)?null:template.InvalidHostname.Clone() as string;
				InvalidUri = (template.InvalidUri == null)?null:template.InvalidUri.Clone() as string;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the InvalidHostname Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public string InvalidHostname
		{
			get; set;
		}

		/// <summary>
		/// A description for the InvalidUri Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public string InvalidUri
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

            // Each field has its own handle, created once and reused on later events.
            if (m_FieldHandles.InvalidHostname == 0)
            {
                m_FieldHandles.InvalidHostname = e.Manager.CreateFieldHandle("InvalidHostname");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.InvalidHostname))
            {
                e.Set(m_FieldHandles.InvalidHostname, InvalidHostname);
            }

            // Checked separately from InvalidHostname, so a subscriber can select either field
            // alone.
            if (m_FieldHandles.InvalidUri == 0)
            {
                m_FieldHandles.InvalidUri = e.Manager.CreateFieldHandle("InvalidUri");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.InvalidUri))
            {
                e.Set(m_FieldHandles.InvalidUri, InvalidUri);
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
			public int InvalidHostname;
			public int InvalidUri;
		}
		#endregion
	}
}
