using System;

#pragma warning disable 1591
namespace NormeTra.UaServer
{    
    #region EventNotificationEventHandler Delegate
    
    /// <summary>
    /// The delegate used to receive event notifications.
    /// </summary>
    /// <param name="context">The call context.</param>
    /// <param name="itemHandle">Describes the item that has changed.</param>
    /// <param name="e">The event to report.</param>
    /// <param name="doNotBlockThread">Ensures that the result do not block the thread running the call back.</param>
    public delegate void EventNotificationEventHandler(RequestContext context, MonitoredItemHandle itemHandle, GenericEvent e, bool doNotBlockThread);
    #endregion
}
#pragma warning restore 1591
