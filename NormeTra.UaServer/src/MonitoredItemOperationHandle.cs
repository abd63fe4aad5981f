using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region MonitoredItemOperationHandle Class

    /// <summary>
    /// Provides a handle for an specific monitoring operation.
    /// </summary>
    public class MonitoredItemOperationHandle : OperationHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="MonitoredItemOperationHandle"/> class.
        /// </summary>
        /// <param name="itemHandle">The item handle.</param>
        public MonitoredItemOperationHandle(MonitoredItemHandle itemHandle)
        {
            // The item handle may be null, and every property then falls back to a default value.
            ItemHandle = itemHandle;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the item handle.
        /// </summary>
        public MonitoredItemHandle ItemHandle { get; private set; }

        /// <summary>
        /// Gets the type of monitored item.
        /// </summary>
        public MonitoredItemType ItemType
        {
            get
            {
                // Without an item handle the operation reports Data, the same default
                // MonitoredItemHandle uses.
                if (ItemHandle != null)
                {
                    return ItemHandle.ItemType;
                }
                return MonitoredItemType.Data;
            }
        }

        /// <summary>
        /// Gets the item id.
        /// </summary>
        public uint MonitoredItemId
        {
            get
            {
                if (ItemHandle == null)
                {
                    // A value of 0 stands for no item handle here, so it does not mark a real
                    // item.
                    return 0;
                }
                return ItemHandle.MonitoredItemId;
            }
        }

        /// <summary>
        /// Gets the node id.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                if (((ItemHandle != null) ? ItemHandle.NodeId : null) == null)
                {
                    return null;
                }
                return ItemHandle.NodeId;
            }
        }

        /// <summary>
        /// Gets the node handle.
        /// </summary>
        public NodeAttributeHandle NodeHandle
        {
            get
            {
                // This is null for event items, which carry only a notifier handle.
                if (((ItemHandle != null) ? ItemHandle.NodeHandle : null) == null)
                {
                    return null;
                }
                return ItemHandle.NodeHandle;
            }
        }

        /// <summary>
        /// Gets the IO manager.
        /// </summary>
        public IIOManager IOManager
        {
            get
            {
                // This is null for event items and when the item handle is missing.
                if (((ItemHandle != null) ? ItemHandle.IOManager : null) == null)
                {
                    return null;
                }
                return ItemHandle.IOManager;
            }
        }

        /// <summary>
        /// Gets the notifier handle.
        /// </summary>
        public NotifierHandle NotifierHandle
        {
            get
            {
                // This is null for data items.
                if (((ItemHandle != null) ? ItemHandle.NotifierHandle : null) == null)
                {
                    return null;
                }
                return ItemHandle.NotifierHandle;
            }
        }

        /// <summary>
        /// Gets the event manager.
        /// </summary>
        public IEventManager EventManager
        {
            get
            {
                // This is null for data items and when the item handle is missing.
                if (((ItemHandle != null) ? ItemHandle.EventManager : null) == null)
                {
                    return null;
                }

                return ItemHandle.EventManager;
            }
        }
        #endregion
    }
    #endregion
}
