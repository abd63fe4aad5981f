using System;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The arguments of ImpersonateEventHandler (ISessionManager.ImpersonateUser). No code of the
    /// server raises that event, so the arguments carry nothing beyond EventArgs.
    /// </summary>
    public class ImpersonateEventArgs : EventArgs
    {
    }
}
