using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using NormeTra.UaBase;

#pragma warning disable 1591
namespace NormeTra.UaServer.Model
{
    #region TraceLevelCollection Class
    #if !OPCUA_EXCLUDE_TraceLevelCollection
    /// <summary>
    /// A strongly-typed collection of TraceLevel objects 
    /// </summary>
    [CollectionDataContract]
    public class TraceLevelCollection : List<TraceLevel>, ICloneable
    {
        #region Public Methods
        /// <summary>
        /// Initializes a new, empty instance.
        /// </summary>
        public TraceLevelCollection()
        {
        }
        	   
        /// <summary>
        /// Initializes a new, empty instance.
        /// </summary>
        /// <param name="capacity">The capacity.</param>
        public TraceLevelCollection(int capacity) : base(capacity)
        {
        }
        
        /// <summary>
        /// Initializes a new instance with a list of instances.
        /// </summary>   
        /// <param name="collection">The collection.</param>
        public TraceLevelCollection(IEnumerable<TraceLevel> collection) : base(collection)
        {
        }
        
        /// <summary>
        /// Constructs an instance from an array.
        /// </summary>
        /// <param name="values">The values.</param>
        public static implicit operator TraceLevelCollection(TraceLevel[] values)
        {
            if (values != null)
            {
                return new TraceLevelCollection(values);
            }

            return new TraceLevelCollection();
        }

        /// <summary>
        /// Converts an instance to an array.
        /// </summary>
        /// <param name="values">The values.</param>
        public static explicit operator TraceLevel[](TraceLevelCollection values)
        {
            if (values != null)
            {
                return values.ToArray();
            }

            return null;
        }
        
        /// <summary>
        /// Creates a deep copy of the collection.
        /// </summary>
        public object Clone()
        {
            TraceLevelCollection clone = new TraceLevelCollection(this.Count);

            for (int ii = 0; ii < this.Count; ii++)
            {
                clone.Add((TraceLevel)NormeTra.UaBase.TypeUtils.Clone(this[ii]));
            }

            return clone;
        }
        #endregion
    }
    #endif
    #endregion
}
#pragma warning restore 1591
