// Stand-in for the SDK base (NormeTra.UaBase): the interface of the structures that travel in extension objects.
namespace NormeTra.UaBase
{
    /// <summary>
    /// A structure of an OPC UA data type.
    /// </summary>
    public interface IEncodeable
    {
        /// <summary>
        /// The DataType node of the structure.
        /// </summary>
        ExpandedNodeId TypeId { get; }

        /// <summary>
        /// True when the other structure has the same type and equal fields.
        /// </summary>
        bool IsEqual(IEncodeable encodeable);
    }
}
