// Stand-in for the SDK base (NormeTra.UaBase): a reference held by an in-memory node.
namespace NormeTra.UaBase
{
    /// <summary>
    /// A reference from the node that holds it to a target node.
    /// </summary>
    public class ReferenceNode
    {
        /// <summary>
        /// The type of the reference.
        /// </summary>
        public NodeId ReferenceTypeId { get; set; }

        /// <summary>
        /// True if the reference points from the target to the node that holds it.
        /// </summary>
        public bool IsInverse { get; set; }

        /// <summary>
        /// The target of the reference.
        /// </summary>
        public ExpandedNodeId TargetId { get; set; }

        /// <summary>
        /// Data the application attaches to the reference.
        /// </summary>
        public object UserData { get; set; }
    }
}
