using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditDeleteNodesEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2093u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditDeleteNodesEventModel : AuditNodeManagementEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditDeleteNodesEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditDeleteNodesEventModel(AuditDeleteNodesEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// A shallow clone: a new array holding the same DeleteNodesItem elements.
				NodesToDelete = (template.NodesToDelete == null)?null:template.NodesToDelete.Clone() as DeleteNodesItem[];
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the NodesToDelete Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public DeleteNodesItem[] NodesToDelete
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

            // The handle is looked up by name only once per cache.
            if (m_FieldHandles.NodesToDelete == 0)
            {
                m_FieldHandles.NodesToDelete = e.Manager.CreateFieldHandle("NodesToDelete");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.NodesToDelete))
            {
                // Wrapped in a Variant and set only for subscribed fields.
                e.Set(m_FieldHandles.NodesToDelete, new Variant(NodesToDelete));
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
			public int NodesToDelete;
		}
		#endregion
	}
}
