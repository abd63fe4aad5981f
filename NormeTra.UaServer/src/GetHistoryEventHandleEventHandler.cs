using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Returns the event handle used for history event requests.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="notifierId">The notifier id.</param>
    /// <param name="handle">The handle.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "System.String.To(System.String)", Justification = "Delegates naming convention requires postfix EventHandler")]
    public delegate StatusCode GetHistoryEventHandleEventHandler(RequestContext context, NodeId notifierId, out HistoryEventHandle handle);
}
