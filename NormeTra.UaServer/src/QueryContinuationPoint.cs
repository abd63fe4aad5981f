#region Using Directives

using System;
using System.Collections.Generic;

using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores the state of a query operation that could not be completed in a single call.
    /// </summary>
    public class QueryContinuationPoint : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new continuation point.
        /// </summary>
        public QueryContinuationPoint()
        {
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Frees any resources held by the continuation point.
        /// </summary>
        public void Dispose()
        {
            // Same pattern as ContinuationPoint: release user data, then skip finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the user data if it is disposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the query manager's user data.
            if (disposing)
            {
                IDisposable disposable = UserData as IDisposable;

                if (disposable != null)
                {
                    disposable.Dispose();
                    // The reference is cleared after disposal so a repeated Dispose does nothing.
                    // Non-disposable data is kept.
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
        /// The query manager that owns the query.
        /// </summary>
        public IQueryManager QueryManager
        {
            get
            {
                // The owning manager is derived from the handle, so it cannot disagree with it.
                // With no handle, this returns null.
                if (QueryHandle != null)
                {
                    return QueryHandle.QueryManager;
                }

                return null;
            }
        }

        /// <summary>
        /// The handle of the query.
        /// </summary>
        public QueryHandle QueryHandle { get; set; }

        /// <summary>
        /// The view being queried.
        /// </summary>
        public ViewHandle ViewToQuery { get; set; }

        /// <summary>
        /// The node types to query.
        /// </summary>
        public List<NodeTypeDescription> NodeTypes { get; set; }

        /// <summary>
        /// The filter applied to the query.
        /// </summary>
        public ContentFilter Filter { get; set; }

        /// <summary>
        /// The maximum number of data sets to return.
        /// </summary>
        public uint MaxDataSetsToReturn { get; set; }

        /// <summary>
        /// The maximum number of references to return.
        /// </summary>
        public uint MaxReferencesToReturn { get; set; }

        /// <summary>
        /// The current stage of the query.
        /// </summary>
        public int Stage { get; set; }

        /// <summary>
        /// Data kept by the query manager between calls.
        /// </summary>
        public object UserData { get; set; }

        /// <summary>
        /// The data sets that have not been returned yet.
        /// </summary>
        public List<QueryDataSet> UnprocessedDataSets { get; set; }

        #endregion
    }
}
