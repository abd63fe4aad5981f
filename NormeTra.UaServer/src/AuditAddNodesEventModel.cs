using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditAddNodesEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2091u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditAddNodesEventModel : AuditNodeManagementEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditAddNodesEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditAddNodesEventModel(AuditAddNodesEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// Clone copies the array but not its items, so both instances refer to the same
				// AddNodesItem objects.
				NodesToAdd = (template.NodesToAdd == null)?null:template.NodesToAdd.Clone() as AddNodesItem[];
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the NodesToAdd Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public AddNodesItem[] NodesToAdd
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

            // The handle is created on first use and cached for later events.
            if (m_FieldHandles.NodesToAdd == 0)
            {
                m_FieldHandles.NodesToAdd = e.Manager.CreateFieldHandle("NodesToAdd");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.NodesToAdd))
            {
                // The array is wrapped in a Variant before it is set; a null array is still passed
                // through.
                e.Set(m_FieldHandles.NodesToAdd, new Variant(NodesToAdd));
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
			public int NodesToAdd;
		}
		#endregion
	}
}
