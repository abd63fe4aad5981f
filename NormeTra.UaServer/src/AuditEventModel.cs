/*
 * Holds the common audit fields of an event and writes them into a GenericEvent. A model starts
 * empty or is copied from a template. UpdateEvent runs the base class first, so inherited fields
 * are filled before these. It then gets a handle once by name for each of its five fields and
 * caches it in a FieldHandle object, which copies made later from this instance also reference. A
 * value is set only when the event manager reports a subscriber for that field.
 */
using System;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the AuditEventType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2052u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class AuditEventModel : BaseEventModel
	{
		/// <summary>
		/// Created lazily by UpdateEvent; it stays null until the first update unless the template
		/// already had one.
		/// </summary>
		private FieldHandle m_FieldHandles;

		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public AuditEventModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public AuditEventModel(AuditEventModel template) : base(template)
		{
			// Copies the template's handle cache by reference, so handles created through either
			// instance are reused by both; a template that was never updated passes null, and each
			// instance then creates its own.
			m_FieldHandles = (template != null)?template.m_FieldHandles:null;

			if (template != null)
			{
				// The value-type fields copy directly; the strings go through Clone, with null
				// kept as null.
				ActionTimeStamp = template.ActionTimeStamp;
				ClientAuditEntryId = (template.ClientAuditEntryId == null)?null:template.ClientAuditEntryId.Clone() as string;
				ClientUserId = (template.ClientUserId == null)?null:template.ClientUserId.Clone() as string;
				ServerId = (template.ServerId == null)?null:template.ServerId.Clone() as string;
				Status = template.Status;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the ActionTimeStamp Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public DateTime ActionTimeStamp
		{
			get; set;
		}

		/// <summary>
		/// A description for the ClientAuditEntryId Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public string ClientAuditEntryId
		{
			get; set;
		}

		/// <summary>
		/// A description for the ClientUserId Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public string ClientUserId
		{
			get; set;
		}

		/// <summary>
		/// A description for the ServerId Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public string ServerId
		{
			get; set;
		}

		/// <summary>
		/// A description for the Status Property.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public bool Status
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
            // The base fields are written first; the handle cache below covers only this class's
            // five fields.
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            // Zero marks a handle that is not yet created, so CreateFieldHandle runs once per
            // field name per cache: the first update creates five handles and later updates create
            // none.
            if (m_FieldHandles.ActionTimeStamp == 0)
            {
                m_FieldHandles.ActionTimeStamp = e.Manager.CreateFieldHandle("ActionTimeStamp");
            }

            // Fields with no subscriber are skipped and stay unset on the event.
            if (e.Manager.IsSubscribed(m_FieldHandles.ActionTimeStamp))
            {
                e.Set(m_FieldHandles.ActionTimeStamp, ActionTimeStamp);
            }

            if (m_FieldHandles.ClientAuditEntryId == 0)
            {
                m_FieldHandles.ClientAuditEntryId = e.Manager.CreateFieldHandle("ClientAuditEntryId");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ClientAuditEntryId))
            {
                e.Set(m_FieldHandles.ClientAuditEntryId, ClientAuditEntryId);
            }

            if (m_FieldHandles.ClientUserId == 0)
            {
                m_FieldHandles.ClientUserId = e.Manager.CreateFieldHandle("ClientUserId");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ClientUserId))
            {
                e.Set(m_FieldHandles.ClientUserId, ClientUserId);
            }

            if (m_FieldHandles.ServerId == 0)
            {
                m_FieldHandles.ServerId = e.Manager.CreateFieldHandle("ServerId");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ServerId))
            {
                e.Set(m_FieldHandles.ServerId, ServerId);
            }

            if (m_FieldHandles.Status == 0)
            {
                m_FieldHandles.Status = e.Manager.CreateFieldHandle("Status");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Status))
            {
                e.Set(m_FieldHandles.Status, Status);
            }
        }
		#endregion
		#region FieldHandle Class
		/// <summary>
		/// Each int holds a handle returned by CreateFieldHandle; zero means it has not been
		/// requested yet.
		/// </summary>
		private class FieldHandle
		{
			public int ActionTimeStamp;
			public int ClientAuditEntryId;
			public int ClientUserId;
			public int ServerId;
			public int Status;
		}
		#endregion
	}
}
