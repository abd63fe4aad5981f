using System;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region MonitoredItemHandle Class

    /// <summary>
    /// Maintains data change information about a monitored item.
    /// </summary>
    public class MonitoredItemHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with a node handle.
        /// </summary>
        public MonitoredItemHandle(NodeAttributeHandle nodeHandle, uint monitoredItemId)
        {
            // A data item only ever has a NodeHandle and an event item only ever has a
            // NotifierHandle; the constructor chosen decides ItemType.
            NodeHandle = nodeHandle;
            MonitoredItemId = monitoredItemId;
        }

        /// <summary>
        /// Initializes the object with a node handle.
        /// </summary>
        public MonitoredItemHandle(NotifierHandle notifierHandle, uint monitoredItemId)
        {
            // NodeHandle stays null, so ItemType reports Event and AttributeId reports
            // EventNotifier.
            NotifierHandle = notifierHandle;
            MonitoredItemId = monitoredItemId;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the item Id.
        /// </summary>
        public uint MonitoredItemId { get; private set; }

        /// <summary>
        /// Gets or sets the user data assigned to the node manager for the monitored item.
        /// </summary>
        public Object UserData { get; set; }

        /// <summary>
        /// Gets the type of monitored item.
        /// </summary>
        public MonitoredItemType ItemType
        {
            get
            {
                // The check looks only at NotifierHandle, so an item with neither handle counts as
                // Data.
                if (NotifierHandle != null)
                {
                    return MonitoredItemType.Event;
                }
                return MonitoredItemType.Data;
            }
        }

        /// <summary>
        /// Gets the node id of the monitored node.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                // The node handle is checked first, and null is returned only when neither handle
                // is set.
                if (NodeHandle != null)
                {
                    return NodeHandle.NodeId;
                }
                if (NotifierHandle != null)
                {
                    return NotifierHandle.NodeId;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the attribute id of the monitored attribute.
        /// </summary>
        public uint AttributeId
        {
            get
            {
                if (NodeHandle != null)
                {
                    return NodeHandle.AttributeId;
                }
                // Event items have no attribute of their own, so they report the EventNotifier
                // attribute.
                if (NotifierHandle != null)
                {
                    return Attributes.EventNotifier;
                }
                // A value of 0 means neither handle is set.
                return 0;
            }
        }

        /// <summary>
        /// Gets the node handle.
        /// </summary>
        /// <value>
        /// The node handle.
        /// </value>
        public NodeAttributeHandle NodeHandle { get; private set; }

        /// <summary>
        /// Gets the notifier handle.
        /// </summary>
        public NotifierHandle NotifierHandle { get; private set; }

        /// <summary>
        /// Gets the IO manager.
        /// </summary>
        public IIOManager IOManager
        {
            get
            {
                // Event items have no IO manager, so this is null for them.
                if ((NodeHandle != null) && (NodeHandle.IOManager != null))
                {
                    return NodeHandle.IOManager;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the event manager.
        /// </summary>
        public IEventManager EventManager
        {
            get
            {
                // Data items have no event manager, so this is null for them.
                if ((NotifierHandle != null) && (NotifierHandle.EventManager != null))
                {
                    return NotifierHandle.EventManager;
                }
                return null;
            }
        }
        #endregion
    }
    #endregion
}
