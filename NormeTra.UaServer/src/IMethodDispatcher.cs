namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used using custom method dispatchers at runtime.
    /// </summary>
    public interface IMethodDispatcher
    {
        /// <summary>
        /// Returns the method handler override the default method dispatcher.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="objectId">The object id.</param>
        /// <param name="methodId">The method id.</param>
        CallMethodEventHandler GetMethodDispatcher(RequestContext context, NormeTra.UaBase.NodeId objectId, NormeTra.UaBase.NodeId methodId);
    }
}
