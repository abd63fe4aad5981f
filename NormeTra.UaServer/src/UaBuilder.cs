using System;

namespace NormeTra.UaServer
{
	#region SessionSecurityDiagnosticsModel Class
	#if (!OPCUA_EXCLUDE_SessionSecurityDiagnosticsModel)

	/// <summary>
	/// Stores an instance of the SessionSecurityDiagnosticsType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 2244,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class SessionSecurityDiagnosticsModel : BaseDataVariableModel
	{
		#region Constructors
		/// <remarks />
		public SessionSecurityDiagnosticsModel() : this(null)
		{
		}

		/// <remarks />
		public SessionSecurityDiagnosticsModel(SessionSecurityDiagnosticsModel template) : base(template)
		{
			if (template != null)
			{
				AuthenticationMechanism = ((string)template.AuthenticationMechanism?.Clone());
				ClientCertificate = ((byte[])template.ClientCertificate?.Clone());
				ClientUserIdHistory = ((string[])template.ClientUserIdHistory?.Clone());
				ClientUserIdOfSession = ((string)template.ClientUserIdOfSession?.Clone());
				Encoding = ((string)template.Encoding?.Clone());
				SecurityMode = template.SecurityMode;
				SecurityPolicyUri = ((string)template.SecurityPolicyUri?.Clone());
				SessionId = template.SessionId == null ? null : (NormeTra.UaBase.NodeId)template.SessionId.Clone();
				TransportProtocol = ((string)template.TransportProtocol?.Clone());
			}
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			IsValue = true,
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new NormeTra.UaBase.SessionSecurityDiagnosticsDataType Value
		{
			get
			{
				return (NormeTra.UaBase.SessionSecurityDiagnosticsDataType)base.Value;
			}

			set
			{
				base.Value = value;
			}
		}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public string AuthenticationMechanism {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public byte[] ClientCertificate {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public string[] ClientUserIdHistory {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public string ClientUserIdOfSession {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public string Encoding {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.MessageSecurityMode SecurityMode {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public string SecurityPolicyUri {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.NodeId SessionId {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public string TransportProtocol {get; set;}
		#endregion
	}
	#endif
	#endregion

	#region StateVariableModel Class
	#if (!OPCUA_EXCLUDE_StateVariableModel)

	/// <summary>
	/// Stores an instance of the StateVariableType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 2755,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class StateVariableModel : BaseDataVariableModel
	{
		#region Constructors
		/// <remarks />
		public StateVariableModel() : this(null)
		{
		}

		/// <remarks />
		public StateVariableModel(StateVariableModel template) : base(template)
		{
			if (template != null)
			{
				if (template.EffectiveDisplayName != null)
				{
					EffectiveDisplayName = (NormeTra.UaBase.LocalizedText)template.EffectiveDisplayName.Clone();
				}

				Id = template.Id;

				if (template.Name != null)
				{
					Name = (NormeTra.UaBase.QualifiedName)template.Name.Clone();
				}

				if (template.Number != null)
				{
					Number = template.Number;
				}
			}
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			IsValue = true,
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new NormeTra.UaBase.LocalizedText Value
		{
			get
			{
				return (NormeTra.UaBase.LocalizedText)base.Value;
			}

			set
			{
				base.Value = value;
			}
		}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.LocalizedText EffectiveDisplayName {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new object Id {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.QualifiedName Name {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public uint? Number {get; set;}
		#endregion
	}
	#endif
	#endregion

	#region FiniteStateVariableModel Class
	#if (!OPCUA_EXCLUDE_FiniteStateVariableModel)

	/// <summary>
	/// Stores an instance of the FiniteStateVariableType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 2760,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class FiniteStateVariableModel : StateVariableModel
	{
		#region Constructors
		/// <remarks />
		public FiniteStateVariableModel() : this(null)
		{
		}

		/// <remarks />
		public FiniteStateVariableModel(FiniteStateVariableModel template) : base(template)
		{
			if (template != null)
			{
				Id = template.Id == null ? null : (NormeTra.UaBase.NodeId)template.Id.Clone();
			}
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new NormeTra.UaBase.NodeId Id
		{
			get
			{
				return (NormeTra.UaBase.NodeId)(base.Id);
			}

			set
			{
				base.Id = value;
			}
		}
		#endregion
	}
	#endif
	#endregion

	#region TwoStateVariableModel Class
	#if (!OPCUA_EXCLUDE_TwoStateVariableModel)

	/// <summary>
	/// Stores an instance of the TwoStateVariableType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 8995,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class TwoStateVariableModel : StateVariableModel
	{
		#region Constructors
		/// <remarks />
		public TwoStateVariableModel() : this(null)
		{
		}

		/// <remarks />
		public TwoStateVariableModel(TwoStateVariableModel template) : base(template)
		{
			if (template != null)
			{
				if (template.EffectiveTransitionTime != null)
				{
					EffectiveTransitionTime = template.EffectiveTransitionTime;
				}

				if (template.FalseState != null)
				{
					FalseState = (NormeTra.UaBase.LocalizedText)template.FalseState.Clone();
				}

				Id = template.Id;

				if (template.TransitionTime != null)
				{
					TransitionTime = template.TransitionTime;
				}

				if (template.TrueState != null)
				{
					TrueState = (NormeTra.UaBase.LocalizedText)template.TrueState.Clone();
				}
			}
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public DateTime? EffectiveTransitionTime {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.LocalizedText FalseState {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new bool Id
		{
			get
			{
				return (bool)(base.Id ?? (object)false);
			}

			set
			{
				base.Id = value;
			}
		}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public DateTime? TransitionTime {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.LocalizedText TrueState {get; set;}
		#endregion
	}
	#endif
	#endregion

	#region SubscriptionDiagnosticsArrayModel Class
	#if (!OPCUA_EXCLUDE_SubscriptionDiagnosticsArrayModel)

	/// <summary>
	/// Stores an instance of the SubscriptionDiagnosticsArrayType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 2171,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class SubscriptionDiagnosticsArrayModel : BaseDataVariableModel
	{
		#region Constructors
		/// <remarks />
		public SubscriptionDiagnosticsArrayModel() : this(null)
		{
		}

		/// <remarks />
		public SubscriptionDiagnosticsArrayModel(SubscriptionDiagnosticsArrayModel template) : base(template)
		{
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			IsValue = true,
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new NormeTra.UaBase.SubscriptionDiagnosticsDataTypeCollection Value
		{
			get
			{
				return (NormeTra.UaBase.SubscriptionDiagnosticsDataTypeCollection)base.Value;
			}

			set
			{
				base.Value = value;
			}
		}
		#endregion
	}
	#endif
	#endregion

	#region TransitionVariableModel Class
	#if (!OPCUA_EXCLUDE_TransitionVariableModel)

	/// <summary>
	/// Stores an instance of the TransitionVariableType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 2762,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class TransitionVariableModel : BaseDataVariableModel
	{
		#region Constructors
		/// <remarks />
		public TransitionVariableModel() : this(null)
		{
		}

		/// <remarks />
		public TransitionVariableModel(TransitionVariableModel template) : base(template)
		{
			if (template != null)
			{
				if (template.EffectiveTransitionTime != null)
				{
					EffectiveTransitionTime = template.EffectiveTransitionTime;
				}

				Id = template.Id;

				if (template.Name != null)
				{
					Name = (NormeTra.UaBase.QualifiedName)template.Name.Clone();
				}

				if (template.Number != null)
				{
					Number = template.Number;
				}

				if (template.TransitionTime != null)
				{
					TransitionTime = template.TransitionTime;
				}
			}
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			IsValue = true,
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new NormeTra.UaBase.LocalizedText Value
		{
			get
			{
				return (NormeTra.UaBase.LocalizedText)base.Value;
			}

			set
			{
				base.Value = value;
			}
		}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public DateTime? EffectiveTransitionTime {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new object Id {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public NormeTra.UaBase.QualifiedName Name {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public uint? Number {get; set;}

		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public DateTime? TransitionTime {get; set;}
		#endregion
	}
	#endif
	#endregion

	#region FiniteTransitionVariableModel Class
	#if (!OPCUA_EXCLUDE_FiniteTransitionVariableModel)

	/// <summary>
	/// Stores an instance of the FiniteTransitionVariableType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 2767,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class FiniteTransitionVariableModel : TransitionVariableModel
	{
		#region Constructors
		/// <remarks />
		public FiniteTransitionVariableModel() : this(null)
		{
		}

		/// <remarks />
		public FiniteTransitionVariableModel(FiniteTransitionVariableModel template) : base(template)
		{
			if (template != null)
			{
				Id = template.Id == null ? null : (NormeTra.UaBase.NodeId)template.Id.Clone();
			}
		}
		#endregion

		#region Public Properties
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(
			NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
		public new NormeTra.UaBase.NodeId Id
		{
			get
			{
				return (NormeTra.UaBase.NodeId)(base.Id);
			}

			set
			{
				base.Id = value;
			}
		}
		#endregion
	}
	#endif
	#endregion

	#region PropertyModel Class
	#if (!OPCUA_EXCLUDE_PropertyModel)

	/// <summary>
	/// Stores an instance of the PropertyType VariableType.
	/// </summary>
	[NormeTra.UaBase.UaTypeDefinitionAttribute(
		NodeId = 68,
		NamespaceUri = NormeTra.UaBase.Namespaces.OpcUa)]
	public class PropertyModel : BaseVariableModel
	{
		#region Constructors
		/// <remarks />
		public PropertyModel() : this(null)
		{
		}

		/// <remarks />
		public PropertyModel(PropertyModel template) : base(template)
		{
		}
		#endregion
	}
	#endif
	#endregion
	
	#region PropertyModel<T> Class		
	/// <summary>
	/// A class that stores an instance of a Property with a strongly typed value.
	/// </summary>
	public class PropertyModel<T> : PropertyModel
	{
		#region Constructors
		/// <remarks />
		public PropertyModel() : this(null)
		{
		}

		/// <remarks />
		public PropertyModel(PropertyModel<T> template) : base(template)
		{
			if (template != null)
			{
				Value = template.Value;
			}
		}
		#endregion

		#region Public Properties			
		/// <remarks />
		[NormeTra.UaBase.UaInstanceDeclarationAttribute(IsValue=true, NamespaceUri=NormeTra.UaBase.Namespaces.OpcUa)]
		public new T Value
		{
			get { return (T)(base.Value ?? default(T)); }
			set { base.Value = value; }
		}
		#endregion
	}
	#endregion

	#region Helper Classes
	/// <summary>
	/// Options for the CreateDictionaryType method.
	/// </summary>
	public class CreateTypeDictionarySettings
	{
		#region Public Fields
		/// <remarks />
		public string NamespaceUriForSchema;

		/// <remarks />
		public string NamespaceUriForNodes;

		/// <remarks />
		public NormeTra.UaBase.QualifiedName BrowseName;

		/// <remarks />
		public NormeTra.UaBase.NodeId XmlDictionaryNodeId;

		/// <remarks />
		public NormeTra.UaBase.NodeId BinaryDictionaryNodeId;
		#endregion
	}

	/// <summary>
	/// Input arguments for the AddNode service in types nodesets.
	/// </summary>
	public class AddNodeSettings
	{
		#region Public Properties
		/// <remarks />
		public NormeTra.UaBase.QualifiedName BrowseName { get; set; }

		/// <remarks />
		public NormeTra.UaBase.NodeId ParentNodeId { get; set; }

		/// <remarks />
		public NormeTra.UaBase.NodeId ReferenceTypeId { get; set; }

		/// <remarks />
		public NormeTra.UaBase.NodeId TypeDefinitionId { get; set; }

		/// <remarks />
		public NormeTra.UaBase.NodeId RequestedNodeId { get; set; }

		/// <remarks />
		public NormeTra.UaBase.NodeAttributes Attributes { get; set; }

		/// <remarks />
		public System.Collections.Generic.IList<string> OptionalBrowsePaths { get; set; }

		/// <remarks />
		public bool Persistent { get; set; }
		#endregion
	}

	/// <summary>
	/// Options to add a node to an address space.
	/// </summary>
	public class CreateNodeSettings
	{
		#region Constructor
		/// <remarks />
		protected CreateNodeSettings()
		{
			Settings = new AddNodeSettings();
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public NormeTra.UaBase.NodeId ParentNodeId
		{
			get
			{
				return Settings.ParentNodeId;
			}

			set
			{
				Settings.ParentNodeId = value;
			}
		}

		/// <remarks />
		public NormeTra.UaBase.NodeId ReferenceTypeId
		{
			get
			{
				return Settings.ReferenceTypeId;
			}

			set
			{
				Settings.ReferenceTypeId = value;
			}
		}

		/// <remarks />
		public NormeTra.UaBase.NodeId RequestedNodeId
		{
			get
			{
				return Settings.RequestedNodeId;
			}

			set
			{
				Settings.RequestedNodeId = value;
			}
		}

		/// <remarks />
		public NormeTra.UaBase.QualifiedName BrowseName
		{
			get
			{
				return Settings.BrowseName;
			}

			set
			{
				Settings.BrowseName = value;
			}
		}

		/// <remarks />
		public NormeTra.UaBase.LocalizedText DisplayName
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.DisplayName) != 0)
				{
					return Attributes.DisplayName;
				}

				return null;
			}

			set
			{
				if (value != null)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.DisplayName;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.DisplayName;
				}

				Attributes.DisplayName = value;
			}
		}
		
		/// <remarks />
		public NormeTra.UaBase.LocalizedText Description
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.Description) != 0)
				{
					return Attributes.Description;
				}

				return null;
			}

			set
			{
				if (value != null)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.Description;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.Description;
				}

				Attributes.Description = value;
			}
		}
		#endregion

		#region Internal Properties
		/// <remarks />
		internal AddNodeSettings Settings { get; set; }

		/// <remarks />
		internal NormeTra.UaBase.NodeAttributes Attributes { get; set; }

		/// <remarks />
		public object NodeData { get; set; }
		#endregion
	}

	/// <summary>
	/// Options to add an instance node to an address space.
	/// </summary>
	public class CreateInstanceSettings : CreateNodeSettings
	{
		#region Public Properties
		/// <remarks />
		public NormeTra.UaBase.NodeId TypeDefinitionId
		{
			get
			{
				return Settings.TypeDefinitionId;
			}

			set
			{
				Settings.TypeDefinitionId = value;
			}
		}

		/// <remarks />
		public NormeTra.UaBase.NodeId ModellingRuleId { get; set; }

		/// <remarks />
		public System.Collections.Generic.IList<string> OptionalBrowsePaths { get => Settings.OptionalBrowsePaths; set => Settings.OptionalBrowsePaths = value; }

		/// <remarks />
		public bool ParentAsOwner { get; set; }
		#endregion
	}

	/// <summary>
	/// Options to add an object to an address space.
	/// </summary>
	public class CreateObjectSettings : CreateInstanceSettings
	{
		#region Constructor
		/// <remarks />
		public CreateObjectSettings()
		{
			Settings.Attributes = base.Attributes = new NormeTra.UaBase.ObjectAttributes();
		}
		#endregion

		#region Internal Properties
		/// <remarks />
		internal new NormeTra.UaBase.ObjectAttributes Attributes
		{
			get { return (NormeTra.UaBase.ObjectAttributes)base.Attributes; }
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public NormeTra.UaBase.NodeId NotifierParent { get; set; }
		
		/// <remarks />
		public byte EventNotifier
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.EventNotifier) != 0)
				{
					return Attributes.EventNotifier;
				}

				return 0;
			}

			set
			{
				if (value != 0)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.EventNotifier;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.EventNotifier;
				}

				Attributes.EventNotifier = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Options to add a variable to an address space.
	/// </summary>
	public class CreateVariableSettings : CreateInstanceSettings
	{
		#region Constructor
		/// <remarks />
		public CreateVariableSettings()
		{
			Settings.Attributes = base.Attributes = new NormeTra.UaBase.VariableAttributes();
		}
		#endregion

		#region Internal Properties
		/// <remarks />
		internal new NormeTra.UaBase.VariableAttributes Attributes
		{
			get { return (NormeTra.UaBase.VariableAttributes)base.Attributes; }
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public NormeTra.UaBase.Variant Value
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.Value) != 0)
				{
					return Attributes.Value;
				}

				return NormeTra.UaBase.Variant.Null;
			}

			set
			{
				if (!value.IsNull)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.Value;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.Value;
				}

				Attributes.Value = value;
			}
		}

		/// <remarks />
		public NormeTra.UaBase.NodeId DataType
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.DataType) != 0)
				{
					return Attributes.DataType;
				}

				return null;
			}

			set
			{
				if (value != null)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.DataType;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.DataType;
				}

				Attributes.DataType = value;
			}
		}

		/// <remarks />
		public int ValueRank
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.ValueRank) != 0)
				{
					return Attributes.ValueRank;
				}

				return NormeTra.UaBase.ValueRanks.Any;
			}

			set
			{
				if (value != NormeTra.UaBase.ValueRanks.Any)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.ValueRank;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.ValueRank;
				}

				Attributes.ValueRank = value;
			}
		}
		
		/// <remarks />
		public NormeTra.UaBase.UInt32Collection ArrayDimensions
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.ArrayDimensions) != 0)
				{
					return Attributes.ArrayDimensions;
				}

				return null;
			}

			set
			{
				if (value != null)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.ArrayDimensions;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.ArrayDimensions;
				}

				Attributes.ArrayDimensions = value;
			}
		}
		
		/// <remarks />
		public byte AccessLevel
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.AccessLevel) != 0)
				{
					return Attributes.AccessLevel;
				}

				return NormeTra.UaBase.AccessLevels.CurrentRead|NormeTra.UaBase.AccessLevels.CurrentWrite;
			}

			set
			{
				if (value != (NormeTra.UaBase.AccessLevels.CurrentRead|NormeTra.UaBase.AccessLevels.CurrentWrite))
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.AccessLevel;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.AccessLevel;
				}

				Attributes.AccessLevel = value;
			}
		}
		
		/// <remarks />
		public double MinimumSamplingInterval
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.MinimumSamplingInterval) != 0)
				{
					return Attributes.MinimumSamplingInterval;
				}

				return -1.0;
			}

			set
			{
				if (value != -1.0)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.MinimumSamplingInterval;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.MinimumSamplingInterval;
				}

				Attributes.MinimumSamplingInterval = value;
			}
		}
		
		/// <remarks />
		public bool Historizing
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.Historizing) != 0)
				{
					return Attributes.Historizing;
				}

				return false;
			}

			set
			{
				if (value)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.Historizing;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.Historizing;
				}

				Attributes.Historizing = value;
			}
		}

		/// <remarks />
		public uint ValueType { get; set; }
		
		/// <remarks />
		public object ValueData { get; set; }
		#endregion
	}

	/// <summary>
	/// Options to add a method to an address space.
	/// </summary>
	public class CreateMethodSettings : CreateInstanceSettings
	{
		#region Constructor
		/// <remarks />
		public CreateMethodSettings()
		{
			Settings.Attributes = base.Attributes = new NormeTra.UaBase.MethodAttributes();
		}
		#endregion

		#region Internal Properties
		/// <remarks />
		internal new NormeTra.UaBase.MethodAttributes Attributes
		{
			get { return (NormeTra.UaBase.MethodAttributes)base.Attributes; }
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public System.Collections.Generic.IList<NormeTra.UaBase.Argument> InputArguments { get; set; }

		/// <remarks />
		public System.Collections.Generic.IList<NormeTra.UaBase.Argument> OutputArguments { get; set; }
		
		/// <remarks />
		public bool Executable
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.Executable) != 0)
				{
					return Attributes.Executable;
				}

				return false;
			}

			set
			{
				if (value)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.Executable;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.Executable;
				}

				Attributes.Executable = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Options to add a view to an address space.
	/// </summary>
	public class CreateViewSettings : CreateInstanceSettings
	{
		#region Constructor
		/// <remarks />
		public CreateViewSettings()
		{
			Settings.Attributes = base.Attributes = new NormeTra.UaBase.ViewAttributes();
		}
		#endregion

		#region Internal Properties
		/// <remarks />
		internal new NormeTra.UaBase.ViewAttributes Attributes
		{
			get { return (NormeTra.UaBase.ViewAttributes)base.Attributes; }
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public bool ContainsNoLoops
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.ContainsNoLoops) != 0)
				{
					return Attributes.ContainsNoLoops;
				}

				return false;
			}

			set
			{
				if (value)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.ContainsNoLoops;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.ContainsNoLoops;
				}

				Attributes.ContainsNoLoops = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Options to add an type node to an address space.
	/// </summary>
	public class CreateTypeSettings : CreateNodeSettings
	{
		#region Constructor
		/// <remarks />
		public CreateTypeSettings()
		{
			ReferenceTypeId = NormeTra.UaBase.ReferenceTypeIds.HasSubtype;
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public NormeTra.UaBase.NodeId SuperTypeId
		{
			get
			{
				return ParentNodeId;
			}

			set
			{
				ParentNodeId = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Options to add an object type to an address space.
	/// </summary>
	public class CreateObjectTypeSettings : CreateTypeSettings
	{
		#region Constructor
		/// <remarks />
		public CreateObjectTypeSettings()
		{
			Settings.Attributes = base.Attributes = new NormeTra.UaBase.ObjectTypeAttributes();
		}
		#endregion

		#region Internal Properties
		/// <remarks />
		internal new NormeTra.UaBase.ObjectTypeAttributes Attributes
		{
			get { return (NormeTra.UaBase.ObjectTypeAttributes)base.Attributes; }
		}
		#endregion

		#region Public Properties
		/// <remarks />
		public bool IsAbstract
		{
			get
			{
				if ((Attributes.SpecifiedAttributes & (uint)NormeTra.UaBase.NodeAttributesMask.IsAbstract) != 0)
				{
					return Attributes.IsAbstract;
				}

				return false;
			}

			set
			{
				if (value)
				{
					Attributes.SpecifiedAttributes |= (uint)NormeTra.UaBase.NodeAttributesMask.IsAbstract;
				}
				else
				{
					Attributes.SpecifiedAttributes &= ~(uint)NormeTra.UaBase.NodeAttributesMask.IsAbstract;
				}

				Attributes.IsAbstract = value;
			}
		}
		#endregion
	}
		

	#endregion
}
