// Stand-in for the SDK base (NormeTra.UaSchema): the access rights of a node as a nodeset file states them.
namespace NormeTra.UaSchema
{
    /// <summary>
    /// The groups and users that have rights on a node.
    /// </summary>
    public class NodeAccessInfo
    {
        public NodeAccessEntry[] Group { get; set; }
        public NodeAccessEntry[] User { get; set; }
    }

    /// <summary>
    /// A group or user by name and its rights (a mask of permission bits).
    /// </summary>
    public class NodeAccessEntry
    {
        public string Name { get; set; }
        public uint Permissions { get; set; }
    }
}
