/*
 * Keeps two thread-safe indexes of references that cross node-manager boundaries, both guarded by
 * one lock and created lazily on first use. The outgoing index maps a source node to the managers
 * that registered references from it. The incoming index maps a node to inverted copies of
 * references that point at it. When a node gains its first incoming entry, it is registered with
 * the server's root node manager. When its last entry is removed, that registration is withdrawn,
 * so the root manager's outgoing index follows this one.
 */
using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public class CrossReferenceManager
    {
        private ServerManager m_server;
        private INodeManager m_nodeManager;
        private object m_lock = new object();
        /// <summary>
        /// Source node id mapped to registering managers; duplicates are kept. Null until the first
        /// AddCrossReference call.
        /// </summary>
        private Dictionary<NodeId, List<INodeManager>> m_outgoing;
        /// <summary>
        /// Node id mapped to inverted references that point back at their origin. Null until the
        /// first AddIncomingReferences call.
        /// </summary>
        private Dictionary<NodeId, List<ReferenceNode>> m_incoming;

        public CrossReferenceManager(ServerManager server, INodeManager nodeManager)
        {
            m_server = server;
            m_nodeManager = nodeManager;
        }

        /// <summary>
        /// Each call appends one entry, so a manager added twice for the same node is listed twice
        /// and needs two removals.
        /// </summary>
        public void AddCrossReference(NodeId sourceNodeId, INodeManager manager)
        {
            if (NodeId.IsNull(sourceNodeId))
            {
                throw new ArgumentNullException("sourceNodeId");
            }

            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            lock (m_lock)
            {

                if (m_outgoing == null)
                {
                    m_outgoing = new Dictionary<NodeId, List<INodeManager>>();
                }

                List<INodeManager> managers;

                if (!m_outgoing.TryGetValue(sourceNodeId, out managers))
                {
                    managers = m_outgoing[sourceNodeId] = new List<INodeManager>();
                }

                managers.Add(manager);
            }
        }

        /// <summary>
        /// Removes one occurrence of the manager. An unknown node id is ignored. The key is dropped
        /// once its list empties, so GetOutgoingReferences then returns null.
        /// </summary>
        public void RemoveCrossReference(NodeId sourceNodeId, INodeManager manager)
        {
            if (NodeId.IsNull(sourceNodeId))
            {
                throw new ArgumentNullException("sourceNodeId");
            }

            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            lock (m_lock)
            {
                
                if (m_outgoing != null)
                {
                    List<INodeManager> managers;

                    if (!m_outgoing.TryGetValue(sourceNodeId, out managers))
                    {
                        return;
                    }

                    managers.Remove(manager);

                    if (managers.Count == 0)
                    {
                        m_outgoing.Remove(sourceNodeId);
                    }
                }
            }
        }

        public void AddIncomingReferences(BrowseHandle target, IList<ReferenceNode> references)
        {
            foreach(ReferenceNode reference in references)
            {
                // Entries are keyed by the plain NodeId form of each reference's target.
                NodeId targetId = (NodeId)reference.TargetId;

                bool firstReference = false;

                lock (m_lock)
                {
                    
                    if (m_incoming == null)
                    {
                        m_incoming = new Dictionary<NodeId, List<ReferenceNode>>();
                    }

                    List<ReferenceNode> incoming;

                    if (!m_incoming.TryGetValue(targetId, out incoming))
                    {
                        incoming = m_incoming[targetId] = new List<ReferenceNode>();
                        firstReference = true;
                    }

                    // The stored entry is the reverse of the given one. For example, a forward
                    // reference of type R from handle node S to T is stored under T as an inverse
                    // R reference back to S, with the handle kept in UserData.
                    incoming.Add(new ReferenceNode()
                    {
                        ReferenceTypeId = reference.ReferenceTypeId,
                        IsInverse = !reference.IsInverse,
                        TargetId = (ExpandedNodeId)target.NodeId,
                        UserData = target
                    });
                }

                // Only the first entry per node registers this manager with the root. The call
                // happens after the lock is released, so m_lock is not held during it.
                if (firstReference)
                {
                    m_server.RootNodeManager.AddCrossReference(targetId, m_nodeManager);
                }
            }
        }

        /// <summary>
        /// sourceId is the dictionary key here, and targetId is the node that the stored entries
        /// point back to.
        /// </summary>
        public void RemoveIncomingReferences(NodeId targetId, NodeId sourceId)
        {
            bool lastReference = false;

            lock (m_lock)
            {
   
                if (m_incoming == null)
                {
                    return;
                }

                List<ReferenceNode> incoming;

                if (!m_incoming.TryGetValue(sourceId, out incoming))
                {
                    return;
                }

                // Builds a list without matching entries. For example, entries back to A, A and B
                // with targetId A leave [B], so the key stays and nothing is unregistered.
                List<ReferenceNode> newList = new List<ReferenceNode>();

                for (int ii = 0; ii < incoming.Count; ii++)
                {
                    if (incoming[ii].TargetId == (ExpandedNodeId)targetId)
                    {
                        lastReference = true;
                        continue;
                    }

                    newList.Add(incoming[ii]);
                }

                // lastReference ends true only when at least one entry matched and none remain. A
                // partial removal resets it to false.
                if (newList.Count > 0)
                {
                    m_incoming[sourceId] = newList;
                    lastReference = false;
                }
                else
                {
                    m_incoming.Remove(sourceId);
                }
            }

            if (lastReference)
            {
                m_server.RootNodeManager.RemoveCrossReference(sourceId, m_nodeManager);
            }
        }

        /// <summary>
        /// Returns a shallow copy taken under the lock, so callers can iterate it without the lock.
        /// Returns null when nothing is registered.
        /// </summary>
        public List<INodeManager> GetOutgoingReferences(NodeId sourceNodeId)
        {
            lock (m_lock)
            {
                if (m_outgoing != null)
                {
                    List<INodeManager> references;

                    if (m_outgoing.TryGetValue(sourceNodeId, out references))
                    {
                        return new List<INodeManager>(references);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The key is the node the original references targeted. Returns a shallow copy, or null if
        /// there are no entries.
        /// </summary>
        public List<ReferenceNode> GetIncomingReferences(NodeId sourceNodeId)
        {
            lock (m_lock)
            {
                if (m_incoming != null)
                {
                    List<ReferenceNode> references;

                    if (m_incoming.TryGetValue(sourceNodeId, out references))
                    {
                        return new List<ReferenceNode>(references);
                    }
                }

                return null;
            }
        }
    }
}
