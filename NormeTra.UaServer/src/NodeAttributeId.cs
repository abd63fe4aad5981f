using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores an NodeId and a AttributeId.
    /// </summary>
    public class NodeAttributeId
    {
        #region Public Methods

        /// <summary>
        /// Initializes the object with the specified value.
        /// </summary>
        public NodeAttributeId(NodeId nodeId, uint attributeId)
        {
            NodeId = nodeId;
            AttributeId = attributeId;
        }

        /// <summary>
        /// The NodeId to read.
        /// </summary>
        public NodeId NodeId { get; private set; }

        /// <summary>
        /// The attribute to read.
        /// </summary>
        public uint AttributeId { get; private set; }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        public override bool Equals(object obj)
        {
                if (this == obj)
                {
                    return true;
                }

                if (obj == null)
                {
                    return false;
                }

                NodeAttributeId attributeId = obj as NodeAttributeId;

                if (attributeId == null)
                {
                    return false;
                }

                if (attributeId.AttributeId != AttributeId)
                {
                    return false;
                }

                if (attributeId.NodeId != this.NodeId)
                {
                    return false;
                }

                return true;
        }

        public override int GetHashCode()
        {
            // A null NodeId adds nothing to the hash. The NodeId comparison in Equals uses the
            // NodeId operator.
            int hashCode = AttributeId.GetHashCode();

            if (this.NodeId != null)
            {
                hashCode += this.NodeId.GetHashCode();
            }

            return hashCode;
        }
        #endregion
    }
}
