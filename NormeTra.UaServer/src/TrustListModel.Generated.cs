#region Using Directives
using System;

using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores an instance of the ua:TrustListType ObjectType.
    /// </summary>
    public partial class TrustListModel
    {
        #region Public Members

        /// <summary>
        /// The last time the trust list was updated.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public DateTime LastUpdateTime { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes an instance with the default values.
        /// </summary>
        public TrustListModel() : this(null)
        {
        }
        
        /// <summary>
        /// Initializes the instance with the default values.
        /// </summary>
        /// <param name="template">The template used to initialize the instance.</param>
        public TrustListModel(TrustListModel template) : base(template)
        {
            // With no template, LastUpdateTime keeps its default DateTime value.
            if (template != null)
            {
                LastUpdateTime = template.LastUpdateTime;
            }
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Returns a method dispatcher for the method.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="objectId">The object id.</param>
        /// <param name="methodId">The method id.</param>
        public override CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
        {
            // Every method on this object goes through DispatchMethod, whatever object or method
            // id is requested.
            return DispatchMethod;
        }
        #endregion
    }
}
