using System;
using System.Collections.Generic;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores the basic attributes of a Node for creating references.
    /// </summary>
    public class NodeMetadata
    {
        #region Public Methods

        /// <summary>
        /// Stores the NodeId of the node.
        /// </summary>
        public NodeId NodeId
        {
            get;
            set;
        }

        /// <summary>
        /// Stores the Node Class. Used to create the reverse reference.
        /// </summary>
        public NodeClass NodeClass
        {
            get;
            set;
        }

        /// <summary>
        /// The browse name of the node. Used when following browse paths. 
        /// </summary>
        public QualifiedName BrowseName
        {
            get;
            set;
        }

        /// <summary>
        /// The primary locale of the node.
        /// </summary>
        public LocalizedText DisplayName
        {
            get;
            set;
        }

        /// <summary>
        /// The type definition for the node if the node class is Object or Variable.
        /// </summary>
        public NodeId TypeDefinitionId
        {
            get;
            set;
        }

        /// <summary>
        /// The data type of the value attribute.
        /// </summary>
        public NodeId DataTypeId
        {
            get;
            set;
        }

        /// <summary>
        /// The value rank of the value attribute.
        /// </summary>
        public Int32 ValueRank
        {
            get;
            set;
        }

        /// <summary>
        /// The array dimensions associated the current value.
        /// </summary>
        public IList<UInt32> ArrayDimensions
        {
            get;
            set;
        }
        #endregion
    }
}
