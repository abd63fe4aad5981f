/*
 * Plain data holders with no logic. They describe a type definition node, its instance nodes
 * indexed both by string and by NodeId, and the references between them. Each reference carries a
 * NodeId and a string path for both its source and its target.
 */
using System.Collections.Generic;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public class FullyInstantiatedType
    {
        #region Internal Members

        internal Node TypeDefinition;
        internal Dictionary<string,FullyInstantiatedInstance> Hierarchy;
        internal Dictionary<NodeId,FullyInstantiatedInstance> Instances;
        internal List<FullyInstantiatedReference> References;
        #endregion
    }

    internal class FullyInstantiatedInstance
    {
        #region Internal Members

        internal string BrowsePath;
        internal Node Node;
        internal FullyInstantiatedInstance OverriddenInstance;

        #endregion
    }

    internal class FullyInstantiatedReference
    {
        #region Internal Members

        internal NodeId SourceId;
        internal string SourcePath;
        internal NodeId ReferenceTypeId;
        internal bool IsInverse;
        internal NodeId TargetId;
        internal string TargetPath;
        #endregion
    }
}
