using System;

namespace NormeTra.UaServer
{
    #region BrowseCompletedEventHandler Delegate
    /// <summary>
    /// The delegate used to receive callbacks when browse operations complete.
    /// </summary>
    /// <param name="operationHandle">The operation handle.</param>
    /// <param name="callbackData">The callback data.</param>
    /// <param name="browseResult">The browse result.</param>
    /// <param name="continuationPoint">The continuation point.</param>
    /// <param name="doNotBlockThread">Ensures that the result do not block the thread running the call back.</param>
    public delegate void BrowseCompletedEventHandler(BrowseOperationHandle operationHandle, object callbackData, NormeTra.UaBase.BrowseResult browseResult, ContinuationPoint continuationPoint, bool doNotBlockThread);
    #endregion
}
