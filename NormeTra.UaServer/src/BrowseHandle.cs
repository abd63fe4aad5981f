using System;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region BrowseHandle Class

    /// <summary>
    /// Maintains information about an object being processed by a browse request.
    /// </summary>
    public class BrowseHandle : HandleBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="BrowseHandle"/> class.
        /// </summary>
        /// <param name="nodeManager">The node manager.</param>
        /// <param name="userAccessManager">The user access manager.</param>
        /// <param name="nodeId">The node id.</param>
        public BrowseHandle(INodeManager nodeManager, IUserAccessManager userAccessManager, NodeId nodeId)
                : base(nodeId, nodeManager, userAccessManager)
        {
        }
        #endregion

        #region Public Static Methods

        /// <summary>
        /// Checks whether the reference should be returned.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">if set to <c>true</c> [is inverse].</param>
        /// <param name="settings">The settings.</param>
        /// <returns> true if the reference should be returned </returns>
        /// <remarks>Used by nodemanagers which can efficiently fetch references based on the browse description.</remarks>
        public static bool IsReferenceSelected(RequestContext context, NodeId referenceTypeId, bool isInverse, BrowseDescription settings)
        {
            #region Check Direction
            // always return the reference if browsing direction BOTH is specified
            if ((settings.BrowseDirection != BrowseDirection.Both) && (settings.BrowseDirection != BrowseDirection.Invalid))
            {
                // ignore inverse references if browsing is restricted to the forward direction.
                if ((settings.BrowseDirection == BrowseDirection.Forward) && isInverse)
                {
                    // Both and Invalid skip this check, so every direction is accepted for them.
                    return false;
                }

                // ignore forward references if browsing is restricted to the inverse direction.
                if ((settings.BrowseDirection == BrowseDirection.Inverse) && (!isInverse))
                {
                    return false;
                }
            }
            #endregion

            #region Check Reference Type
            // check if no filtering by the reference type is required.
            if ((referenceTypeId == settings.ReferenceTypeId) || (NodeId.IsNull(settings.ReferenceTypeId)))
            {
                // A null ReferenceTypeId in the settings means no type filter is applied, so every
                // reference type is accepted.
                return true;
            }

            // check the subtypes if requested.
            if (settings.IncludeSubtypes)
            {
                // The subtype check goes through the context's type table, so that table must know
                // the reference type hierarchy.
                if (NodeId.IsNull(settings.ReferenceTypeId) || context.TypeTable.IsTypeOf(referenceTypeId, settings.ReferenceTypeId))
                {
                    return true;
                }
            }
            #endregion
            return false;
        }
        #endregion
    }
    #endregion
}
