using System;

namespace NormeTra.UaServer
{
    #region BrowseCompletedEventHandler Delegate
    /// <summary>
    /// The delegate used to receive callbacks when calls complete.
    /// </summary>
    /// <param name="handle">The handle.</param>
    /// <param name="callbackData">The callback data.</param>
    /// <param name="result">The result.</param>
    /// <param name="doNotBlockThread">Ensures that the result do not block the thread running the call back.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "System.String.To(System.String)", Justification = "Delegates naming convention requires postfix EventHandler")]
    public delegate void CallCompleteEventHandler(MethodOperationHandle handle, object callbackData, NormeTra.UaBase.CallMethodResult result, bool doNotBlockThread);
    #endregion
}
