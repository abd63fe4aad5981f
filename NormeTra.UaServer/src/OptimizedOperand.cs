/*
 * Lookup key for an operand identified by a type definition and a browse path. Equality and
 * hashing use only those two values, so Handle, AttributeId and IndexRange are carried along as
 * data.
 */
using System;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    internal class OptimizedOperand
    {
        #region Public Methods

        public OptimizedOperand(NodeId typeDefinitionId, string browsePath)
        {
            TypeDefinitionId = typeDefinitionId;
            BrowsePath = browsePath;
        }

        public int Handle { get; set; }

        public NodeId TypeDefinitionId { get; set; }

        public string BrowsePath { get; set; }

        public uint AttributeId { get; set; }

        public NumericRange IndexRange { get; set; }

        /// <summary>
        /// Two operands that differ only in attribute id or index range compare equal, so a
        /// dictionary keyed by them holds a single entry for both.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (Object.ReferenceEquals(obj, this))
            {
                return true;
            }

            OptimizedOperand operand = obj as OptimizedOperand;

            if (operand == null)
            {
                return false;
            }

            if (operand.TypeDefinitionId != this.TypeDefinitionId)
            {
                return false;
            }

            return operand.BrowsePath == this.BrowsePath;
        }

        /// <summary>
        /// A null type definition and a null or empty path add nothing. An empty path and a null
        /// path therefore hash alike, but Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;

            if (!NodeId.IsNull(this.TypeDefinitionId))
            {
                hashCode += this.TypeDefinitionId.GetHashCode();
            }

            if (!String.IsNullOrEmpty(this.BrowsePath))
            {
                hashCode += this.BrowsePath.GetHashCode();
            }

            return hashCode;
        }
        #endregion
    }
}
