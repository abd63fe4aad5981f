using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditDeleteReferencesEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2097u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditDeleteReferencesEventModel : AuditNodeManagementEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditDeleteReferencesEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditDeleteReferencesEventModel(AuditDeleteReferencesEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// A shallow clone: a new array holding the same DeleteReferencesItem elements.
				ReferencesToDelete = (template.ReferencesToDelete == null)?null:template.ReferencesToDelete.Clone() as DeleteReferencesItem[];
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the ReferencesToDelete Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public DeleteReferencesItem[] ReferencesToDelete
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

            // The handle is created on first use and cached while the cache lives.
            if (m_FieldHandles.ReferencesToDelete == 0)
            {
                m_FieldHandles.ReferencesToDelete = e.Manager.CreateFieldHandle("ReferencesToDelete");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ReferencesToDelete))
            {
                // Wrapped in a Variant and set only when some subscriber asked for
                // ReferencesToDelete.
                e.Set(m_FieldHandles.ReferencesToDelete, new Variant(ReferencesToDelete));
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
			public int ReferencesToDelete;
		}
		#endregion
	}
}
