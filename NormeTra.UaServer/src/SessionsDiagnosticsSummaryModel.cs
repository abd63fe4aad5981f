#region Using Directives
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region SessionsDiagnosticsSummaryModel Class
	/// <seealso cref="ObjectTypes.SessionsDiagnosticsSummaryType"/>
	/// <seealso cref="SessionsDiagnosticsSummaryState"/>
	/// <seealso cref="SessionsDiagnosticsSummaryNode"/>
	/// <summary>
	/// The type definition of the SessionstDiagnostics object.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.SessionsDiagnosticsSummaryType, NamespaceUri = Namespaces.OpcUa)]
	public class SessionsDiagnosticsSummaryModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="SessionsDiagnosticsSummaryModel"/> class.
		/// </summary>
		public SessionsDiagnosticsSummaryModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="SessionsDiagnosticsSummaryModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public SessionsDiagnosticsSummaryModel(SessionsDiagnosticsSummaryModel template)
		: base (template)
		{
			// With no template both diagnostics arrays stay null.
			if (template == null)
			{
				return;
			}

			// copy properties.
			this.SessionDiagnosticsArray = (SessionDiagnosticsDataType[])template.SessionDiagnosticsArray?.Clone();
			// Each array is shallow-cloned, so the new array shares its diagnostics entries with
			// the template, and a null array stays null.
			this.SessionSecurityDiagnosticsArray = (SessionSecurityDiagnosticsDataType[])template.SessionSecurityDiagnosticsArray?.Clone();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A list of diagnostics information for each session known to the server.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public SessionDiagnosticsDataType[] SessionDiagnosticsArray { get; set; }

		/// <summary>
		/// A list of diagnostics information for the session security for each session known to the server.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public SessionSecurityDiagnosticsDataType[] SessionSecurityDiagnosticsArray { get; set; }
		#endregion
	}
	#endregion
}
