using System;
using System.Collections.Generic;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the ShelvedStateMachineType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2929u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class ShelvedStateMachineModel : FiniteStateMachineModel, IMethodDispatcher
	{
		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public ShelvedStateMachineModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public ShelvedStateMachineModel(ShelvedStateMachineModel template) : base(template)
		{
			// Without a template UnshelveTime stays 0.
			if (template != null)
			{
				UnshelveTime = template.UnshelveTime;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the UnshelveTime Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public double UnshelveTime
		{
			get; set;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Returns a new instance of an method dispatcher object.
		/// </summary>
		public virtual CallMethodEventHandler GetMethodDispatcher(
			RequestContext context,
			NodeId objectId,
			NodeId methodId)
		{
			return new CallMethodEventHandler(DispatchMethod);
		}

		/// <summary>
		/// Called when a call request arrives for any Method belonging to the Object.
		/// </summary>
		/// <param name="context">The context for the call request.</param>
		/// <param name="methodHandle">The method which describe the method to be called.</param>
		/// <param name="inputArguments">The input arguments for the call.</param>
		/// <param name="inputArgumentResults">The result for each of the input arguments.</param>
		/// <param name="outputArguments">The output arguments for the call.</param>
		public virtual StatusCode DispatchMethod(
			RequestContext context,
			MethodHandle methodHandle,
			IList<Variant> inputArguments,
			List<StatusCode> inputArgumentResults,
			List<Variant> outputArguments)
		{
			// An assigned ShelvedStateMachineMethods wins over the object implementing the
			// interface itself.
			IShelvedStateMachineMethods methods = ShelvedStateMachineMethods;

			if (methods == null)
			{
				methods = this as IShelvedStateMachineMethods;
			}

			if (methods == null)
			{
				// Every call is refused when no handler is available.
				return StatusCodes.BadUserAccessDenied;
			}

			// OneShotShelveMethod (i = 2948)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2948, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.OneShotShelve(
					context,
					this);

				return result;
			}

			// TimedShelveMethod (i = 2949)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2949, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				// TimedShelve reads its single input argument with no count or type check here, so
				// an empty argument list throws rather than returning a status.
				StatusCode result =	methods.TimedShelve(
					context,
					this,
					inputArguments[0].ToDouble());

				return result;
			}

			// UnshelveMethod (i = 2947)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2947, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.Unshelve(
					context,
					this);

				return result;
			}

			// Reached when the declaration id matches none of the three shelving methods.
			return StatusCodes.BadMethodInvalid;
		}
		#endregion

		// ShelvedStateMachineMethods contains the handlers for methods
		// defined in this ObjectType
		public IShelvedStateMachineMethods ShelvedStateMachineMethods { get; set; }
	}
}
