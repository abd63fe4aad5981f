using System;
using System.Collections.Generic;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the ProgramStateMachineType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2391u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class ProgramStateMachineModel : FiniteStateMachineModel, IMethodDispatcher
	{
		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public ProgramStateMachineModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public ProgramStateMachineModel(ProgramStateMachineModel template) : base(template)
		{
			// With no template the two state variables are still created, so CurrentState and
			// LastTransition are never null on a default instance; the other members keep their
			// type defaults.
			if (template == null)
			{
				CurrentState = new FiniteStateVariableModel();
				LastTransition = new FiniteTransitionVariableModel();
				return;
			}

			// Each nested variable is built from the template's own variable, so the new instance
			// gets its own objects rather than sharing the template's.
			CurrentState = new FiniteStateVariableModel(template.CurrentState);
			Deletable = template.Deletable;

			// FinalResultData and ProgramDiagnostics are optional and copied only when the
			// template has them; otherwise they stay null.
			if (template.FinalResultData != null)
			{
				FinalResultData = new BaseObjectModel(template.FinalResultData);
			}

			LastTransition = new FiniteTransitionVariableModel(template.LastTransition);

			if (template.ProgramDiagnostics != null)
			{
				ProgramDiagnostics = new ProgramDiagnosticModel(template.ProgramDiagnostics);
			}

			RecycleCount = template.RecycleCount;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the CurrentState Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public new FiniteStateVariableModel CurrentState
		{
			// This hides the base property with a narrower type but stores the value in the base,
			// so both views see the same object.
			get { return base.CurrentState;  }
			set { base.CurrentState = value;  }
		}

		/// <summary>
		/// A description for the Deletable Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public bool Deletable
		{
			get; set;
		}

		/// <summary>
		/// A description for the FinalResultData Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public BaseObjectModel FinalResultData
		{
			get; set;
		}

		/// <summary>
		/// A description for the LastTransition Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public new FiniteTransitionVariableModel LastTransition
		{
			get { return base.LastTransition;  }
			set { base.LastTransition = value;  }
		}

		/// <summary>
		/// A description for the ProgramDiagnostics Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public ProgramDiagnosticModel ProgramDiagnostics
		{
			get; set;
		}

		/// <summary>
		/// A description for the RecycleCount Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public int RecycleCount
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
			// A fresh delegate is returned on every call, whatever object or method id is asked
			// for; selection happens in DispatchMethod.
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
			// The handler set on ProgramStateMachineMethods takes priority; a subclass that
			// implements the interface itself serves as the fallback.
			IProgramStateMachineMethods methods = ProgramStateMachineMethods;

			if (methods == null)
			{
				methods = this as IProgramStateMachineMethods;
			}

			if (methods == null)
			{
				// With no handler from either source, every method call on this object is refused.
				return StatusCodes.BadUserAccessDenied;
			}

			// HaltMethod (i = 2429)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2429, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.Halt(
					context,
					this);

				return result;
			}

			// ResetMethod (i = 2430)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2430, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.Reset(
					context,
					this);

				return result;
			}

			// ResumeMethod (i = 2428)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2428, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.Resume(
					context,
					this);

				return result;
			}

			// StartMethod (i = 2426)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2426, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.Start(
					context,
					this);

				return result;
			}

			// SuspendMethod (i = 2427)
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(2427, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result =	methods.Suspend(
					context,
					this);

				return result;
			}

			// Reached when the declaration id matches none of the five methods.
			return StatusCodes.BadMethodInvalid;
		}
		#endregion

		// ProgramStateMachineMethods contains the handlers for methods
		// defined in this ObjectType
		public IProgramStateMachineMethods ProgramStateMachineMethods { get; set; }
	}
}
