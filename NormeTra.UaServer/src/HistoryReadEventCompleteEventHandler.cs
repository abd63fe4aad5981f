using System;

namespace NormeTra.UaServer
{
    #region HistoryReadEventCompleteEventHandler Delegate
    /// <summary>
    /// The delegate used to receive callbacks when the history read events request completes.
    /// </summary>
    /// <param name="operationHandle">The operation handle.</param>
    /// <param name="callbackData">The callback data.</param>
    /// <param name="result">The result.</param>
    /// <param name="doNotBlockThread">Ensures that the result do not block the thread running the call back.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "System.String.To(System.String)", Justification = "Delegates naming convention requires postfix EventHandler")]
    public delegate void HistoryReadEventCompleteEventHandler(HistoryEventOperationHandle operationHandle, object callbackData, NormeTra.UaBase.HistoryReadResult result, bool doNotBlockThread);
    #endregion
}
