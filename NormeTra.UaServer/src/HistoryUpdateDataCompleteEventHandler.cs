using System;

namespace NormeTra.UaServer
{
    #region HistoryUpdateDataCompleteEventHandler Delegate
    /// <summary>
    /// The delegate used to receive callbacks when the history update data request completes.
    /// </summary>
    /// <param name="operationHandle">The operation handle.</param>
    /// <param name="callbackData">The callback data.</param>
    /// <param name="result">The result.</param>
    /// <param name="doNotBlockThread">Ensures that the result do not block the thread running the call back.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "System.String.To(System.String)", Justification = "Delegates naming convention requires postfix EventHandler")]
    public delegate void HistoryUpdateDataCompleteEventHandler(HistoryDataOperationHandle operationHandle, object callbackData, NormeTra.UaBase.HistoryUpdateResult result, bool doNotBlockThread);
    #endregion
}
