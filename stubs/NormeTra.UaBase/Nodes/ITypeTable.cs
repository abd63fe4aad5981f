// Stand-in for the SDK base (NormeTra.UaBase): the view of a type hierarchy that the node model and type checks use.
namespace NormeTra.UaBase
{
    /// <summary>
    /// Answers questions about the type hierarchy of an address space.
    /// </summary>
    public interface ITypeTable
    {
        /// <summary>
        /// Returns true if the type is the super type or one of its subtypes.
        /// </summary>
        bool IsTypeOf(NodeId subTypeId, NodeId superTypeId);
    }
}
