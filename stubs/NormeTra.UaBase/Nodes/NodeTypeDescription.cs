// Stand-in for the SDK base (NormeTra.UaBase): the NodeTypeDescription structure of the Query service (OPC UA Part 4).
namespace NormeTra.UaBase
{
    /// <summary>
    /// A type of node that a query returns.
    /// </summary>
    public class NodeTypeDescription
    {
        public ExpandedNodeId TypeDefinitionNode { get; set; }
    }
}
