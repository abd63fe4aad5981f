using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditAddReferencesEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2095u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditAddReferencesEventModel : AuditNodeManagementEventModel
	{
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditAddReferencesEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditAddReferencesEventModel(AuditAddReferencesEventModel template) : base(template)
		{
			// Shares the template's handle cache by reference.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// A shallow clone: a new array, but the same AddReferencesItem elements.
				ReferencesToAdd = (template.ReferencesToAdd == null)?null:template.ReferencesToAdd.Clone() as AddReferencesItem[];
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the ReferencesToAdd Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public AddReferencesItem[] ReferencesToAdd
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

            // The handle is created once on first use, then reused.
            if (m_FieldHandles.ReferencesToAdd == 0)
            {
                m_FieldHandles.ReferencesToAdd = e.Manager.CreateFieldHandle("ReferencesToAdd");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ReferencesToAdd))
            {
                // Sent only when subscribed, wrapped in a Variant; a null array is passed through
                // as it is.
                e.Set(m_FieldHandles.ReferencesToAdd, new Variant(ReferencesToAdd));
            }
        }
		#endregion
		#region FieldHandle Class
		private class FieldHandle
		{
			public int ReferencesToAdd;
		}
		#endregion
	}
}
