using System.Collections.Generic;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to support method calls.
    /// </summary>
    public interface IMethodManager
    {
        /// <summary>
        /// Begins a transaction that calls a set of methods.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginCallTransaction(
            RequestContext context,
            uint totalItemCountHint,
            CallCompleteEventHandler callback,
            object callbackData,
            out TransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishCallTransaction(TransactionHandle transaction);

        /// <summary>
        /// Calls an external method.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="inputArguments">The input arguments.</param>
        StatusCode BeginCall(MethodOperationHandle operationHandle, IList<Variant> inputArguments);
    }
}
