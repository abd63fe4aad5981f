using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer.Model
{
    /// <summary>
    /// A node that offers information about logging.
    /// </summary>
    public class TraceObjectModel : BaseObjectModel, IMethodDispatcher
    {
        #region Public Methods
        /// <summary>
        /// Creates an empty instance.
        /// </summary>
        public TraceObjectModel() : this(null)
        {
            // nothing to do.
        }

        /// <summary>
        /// Creates a copy of a template.
        /// </summary>
        /// <param name="template">The template.</param>
        public TraceObjectModel(TraceObjectModel template) : base(template)
        {
            // nothing to do.
        }
     
        /// <summary>
        /// Returns a handler for a method call.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="objectId">The object id.</param>
        /// <param name="methodId">The method id.</param>
        public virtual CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
        {
            // The same dispatcher is returned for every object and method id; DispatchMethod
            // itself tells the methods apart.
            return this.DispatchMethod;
        }
        
        /// <summary>
        /// A default method dispatcher.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The method handle.</param>
        /// <param name="inputArguments">The input arguments.</param>
        /// <param name="inputArgumentResults">The input argument results.</param>
        /// <param name="outputArguments">The output arguments.</param>
        public virtual StatusCode DispatchMethod(RequestContext context, MethodHandle methodHandle, System.Collections.Generic.IList<Variant> inputArguments, List<StatusCode> inputArgumentResults, List<Variant> outputArguments)
        {
            // An explicitly assigned handler set takes precedence over a subclass that implements
            // ITraceObjectMethods; with neither, the call reports BadNotImplemented.
            ITraceObjectMethods methods = TraceObjectMethods ?? this as ITraceObjectMethods;

            if (methods == null)
            {
                return StatusCodes.BadNotImplemented;
            }
            
            // Arguments are read by position: a Boolean, then an Int32 cast to TraceLevel.
            if (methodHandle.MethodDeclarationId.Equals(new NodeId("Server.Trace.SetTraceLevel", 1)))
            {
                return methods.SetTraceLevel(context, this, inputArguments[0].ToBoolean(), ((TraceLevel)inputArguments[1].ToInt32()));
            }

            if (methodHandle.MethodDeclarationId.Equals(new NodeId("Server.Trace.Configure", 1)))
            {
                // Arguments are read by position: a String, a UInt32, a Byte and a Boolean, in
                // that order.
                return methods.Configure(context, this, inputArguments[0].ToString(), inputArguments[1].ToUInt32(), inputArguments[2].ToByte(), inputArguments[3].ToBoolean());
            }

            // Any method id other than the two above is reported as BadMethodInvalid.
            return StatusCodes.BadMethodInvalid;
        }

        /// <summary>
        /// A set of method handlers for the Trace object.
        /// </summary>
        public ITraceObjectMethods TraceObjectMethods { get; set; }
        #endregion
    }
}
