#region Using Directives

using System;
using System.Collections.Generic;

using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores the state of a browse operation that could not be completed in a single call.
    /// </summary>
    public class ContinuationPoint : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new continuation point.
        /// </summary>
        public ContinuationPoint()
        {
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Frees any resources held by the continuation point.
        /// </summary>
        public void Dispose()
        {
            // Managed cleanup runs here. Suppressing finalization is the standard dispose pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the user data if it is disposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // UserData is released only on an explicit Dispose, never from a finalizer path.
            if (disposing)
            {
                IDisposable disposable = UserData as IDisposable;

                if (disposable != null)
                {
                    disposable.Dispose();
                    // The reference is cleared only after disposal, so a second Dispose finds
                    // nothing to dispose. Non-disposable user data is left in place.
                    UserData = null;
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The unique identifier for the continuation point.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The node manager that owns the browse operation.
        /// </summary>
        public INodeManager NodeManager { get; set; }

        /// <summary>
        /// The node being browsed.
        /// </summary>
        public BrowseHandle NodeToBrowse { get; set; }

        /// <summary>
        /// The view being browsed.
        /// </summary>
        public ViewHandle ViewToBrowse { get; set; }

        /// <summary>
        /// The browse settings.
        /// </summary>
        public BrowseDescription Settings { get; set; }

        /// <summary>
        /// The maximum number of references to return per node.
        /// </summary>
        public uint MaxReferencesPerNode { get; set; }

        /// <summary>
        /// The number of references returned before this continuation point.
        /// </summary>
        public uint StartingReferenceCount { get; set; }

        /// <summary>
        /// The browse name that targets must have.
        /// </summary>
        public QualifiedName TargetName { get; set; }

        /// <summary>
        /// The current stage of the browse operation.
        /// </summary>
        public int Stage { get; set; }

        /// <summary>
        /// Data kept by the node manager between calls.
        /// </summary>
        public object UserData { get; set; }

        /// <summary>
        /// The references that have not been returned yet.
        /// </summary>
        public List<ReferenceNode> UnprocessedReferences { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks whether the reference matches the browse settings.
        /// </summary>
        public bool IsReferenceSelected(RequestContext context, NodeId referenceTypeId, bool isInverse)
        {
            // Reference type and direction matching follow the stored browse settings.
            return BrowseHandle.IsReferenceSelected(context, referenceTypeId, isInverse, Settings);
        }

        /// <summary>
        /// Checks whether the target node matches the browse settings.
        /// </summary>
        public bool IsNodeSelected(QualifiedName browseName, NodeClass nodeClass)
        {
            // A mask of 0 selects every node class, and an Unspecified class skips the mask test.
            // For example, mask 1 with class 2 gives 1 AND 2 = 0, so the node is rejected.
            if (nodeClass != NodeClass.Unspecified && Settings != null && Settings.NodeClassMask != 0 && (Settings.NodeClassMask & (uint)nodeClass) == 0)
            {
                return false;
            }

            // A null target name accepts any browse name. Otherwise the names must be equal.
            if (!QualifiedName.IsNull(TargetName) && TargetName != browseName)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a new continuation point if the maximum number of references has been reached.
        /// </summary>
        public T CheckMaxReferences<T>(IList<ReferenceDescription> results) where T : ContinuationPoint, new()
        {
            // A new point is made only when the running total reaches the limit exactly. For
            // example, a limit of 100, 40 references already sent and 60 in the results gives 100,
            // so a point is returned. A limit of 0 means no limit.
            if (results != null && MaxReferencesPerNode != 0 && MaxReferencesPerNode == results.Count + StartingReferenceCount)
            {
                T continuationPoint = new T();

                // Each point gets a fresh Guid so clients can refer to it separately from the
                // current one.
                continuationPoint.Id = Guid.NewGuid();
                continuationPoint.NodeManager = NodeManager;
                continuationPoint.NodeToBrowse = NodeToBrowse;
                continuationPoint.ViewToBrowse = ViewToBrowse;
                continuationPoint.Settings = Settings;
                continuationPoint.TargetName = TargetName;
                continuationPoint.MaxReferencesPerNode = MaxReferencesPerNode;
                // The browse target, settings, limit and stage carry over. Unprocessed references,
                // user data and the starting count are not copied here.
                continuationPoint.Stage = Stage;

                return continuationPoint;
            }

            // Null for reference types means the limit was not reached and no continuation is
            // needed.
            return default(T);
        }

        #endregion
    }
}
