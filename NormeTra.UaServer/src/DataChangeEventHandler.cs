using System;

#pragma warning disable 1591
namespace NormeTra.UaServer
{    
    #region DataChangeHandler Delegate
       
    /// <summary>
    /// The delegate used to receive attribute change notifications.
    /// </summary>
    /// <param name="context">The call context.</param>
    /// <param name="itemHandle">Describes the item that has changed.</param>
    /// <param name="dataValue">The new value of the attribute.</param>
    /// <param name="doNotBlockThread">Ensures that the result do not block the thread running the call back.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "System.String.To(System.String)", Justification = "Delegates naming convention requires postfix EventHandler")]
    public delegate void DataChangeEventHandler(RequestContext context, MonitoredItemHandle itemHandle, NormeTra.UaBase.DataValue dataValue, bool doNotBlockThread);
    #endregion
}
#pragma warning restore 1591
