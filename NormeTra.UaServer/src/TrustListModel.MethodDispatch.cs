/*
 * Routes client calls on a trust list object to a handler that implements ITrustListMethods. The
 * handler comes from FileMethods when it has that interface, and otherwise the model itself
 * handles the call. Each call's method declaration id is matched against the four trust list
 * methods. Input arguments are read by their position, and an output is written only when the call
 * succeeds. Any other id goes to the FileModel dispatcher.
 */
#region Using Directives
using System;
using System.Collections.Generic;

using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores an instance of the ua:TrustListType ObjectType.
    /// </summary>
    public partial class TrustListModel : FileModel, ITrustListMethods
    {
        #region Public Methods
        /// <summary>
        /// Dispatches the method call.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The method handle.</param>
        /// <param name="inputArguments">The input arguments.</param>
        /// <param name="inputArgumentResults">The input argument results.</param>
        /// <param name="outputArguments">The output arguments.</param>
        /// <returns>A status code indicating the result of the call.</returns>
        public override StatusCode DispatchMethod(
            RequestContext context, 
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults, 
            List<Variant> outputArguments)
        {
            // If FileMethods is unset or lacks ITrustListMethods, the cast yields null, and the
            // model's own trust list methods are used instead.
            ITrustListMethods methods = FileMethods as ITrustListMethods;

            if (methods == null)
            {
                methods = this;
            }

            if (methods == null)
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // Matching on the declaration id lets every instance's method nodes share one branch.
            // Each id is resolved against the request's namespace table before the comparison.
            NodeId methodId = methodHandle.MethodDeclarationId;

            if (methodId.Equals(MethodIds.TrustListType_AddCertificate.ToNodeId(context.NamespaceUris)))
            {
                // Both arguments are read by index: [0] holds the certificate bytes and [1] the
                // trusted flag. There is no count check here.
                StatusCode error = methods.AddCertificate(
                    context,
                    this,
                    inputArguments[0].ToByteString(),
                    inputArguments[1].ToBoolean());

                return error;
            }
            
            if (methodId.Equals(MethodIds.TrustListType_CloseAndUpdate.ToNodeId(context.NamespaceUris)))
            {
                bool outputRestartRequired;

                StatusCode error = methods.CloseAndUpdate(
                    context,
                    this,
                    inputArguments[0].ToUInt32(),
                    out outputRestartRequired);

                // On a bad status, outputArguments[0] stays as the caller provided it.
                if (error.IsGood())
                {
                    outputArguments[0] = new Variant(outputRestartRequired);
                }

                return error;
            }
            
            if (methodId.Equals(MethodIds.TrustListType_OpenWithMasks.ToNodeId(context.NamespaceUris)))
            {
                uint outputFileHandle;

                StatusCode error = methods.OpenWithMasks(
                    context,
                    this,
                    inputArguments[0].ToUInt32(),
                    out outputFileHandle);

                if (error.IsGood())
                {
                    outputArguments[0] = new Variant(outputFileHandle);
                }

                return error;
            }
            
            if (methodId.Equals(MethodIds.TrustListType_RemoveCertificate.ToNodeId(context.NamespaceUris)))
            {
                // A null variant becomes a null thumbprint rather than the text from ToString.
                StatusCode error = methods.RemoveCertificate(
                    context,
                    this,
                    ((inputArguments[0].IsNull) ? (string)null : inputArguments[0].ToString()),
                    inputArguments[1].ToBoolean());

                return error;
            }
            
            // Ids that match none of the four trust list methods are handled by the FileModel
            // dispatcher.
            return base.DispatchMethod(context, methodHandle, inputArguments, inputArgumentResults, outputArguments);
        }
        #endregion
    }
}
