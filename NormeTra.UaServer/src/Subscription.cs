/*
 * Runs one server-side subscription: it holds monitored items, decides on each publish timer tick
 * whether notifications or a keep-alive are due, and builds, retains, resends and acknowledges
 * notification messages for its owning session. Each item's linked-list node sits in a list of
 * idle items or in a list of items ready to publish. OnReadyToPublish moves nodes forward and
 * InnerPublish moves drained ones back. Item operations are split into a Begin call handed to an
 * IO or event manager and a ...Complete method that commits or undoes the change. m_lock guards
 * state, and the diagnostics model is locked after it when both are needed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Represents a subscription to the events or the state of a node.
    /// </summary>
    public class Subscription : IDisposable
    {
        #region Private Members
        /// <summary>
        /// Guards the item collections, the retained message queue, the publishing counters and the
        /// session reference. Where m_diagnostics is also locked, it is taken inside this lock and
        /// never the other way round, which keeps the two monitors in one fixed order.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Supplies the node managers used to publish diagnostics and run condition refreshes, and
        /// the filter manager used to build refresh events.
        /// </summary>
        private ServerManager m_server;
        /// <summary>
        /// Owning session; VerifySession compares each request's session with it, and Transfer
        /// replaces it under m_lock.
        /// </summary>
        private Session m_session;
        /// <summary>
        /// Server-wide limits read when sizing the retained message queue, clamping monitored item
        /// queue sizes and capping sampling intervals at MaxPublishingInterval.
        /// </summary>
        private SubscriptionLimits m_limits;

        // data associated with the subscription.
        private uint m_id;
        /// <summary>
        /// Publish cycle length. PublishTimerExpired compares it with the tick difference from
        /// m_publishTimerBaseline, so it is in the same unit as Utils.GetTickCount.
        /// </summary>
        private double m_publishingInterval;
        /// <summary>
        /// Number of late publish cycles tolerated while a message is waiting; once
        /// m_lifetimeCounter reaches it, PublishTimerExpired reports Expired.
        /// </summary>
        private uint m_maxLifetimeCount;
        /// <summary>
        /// Number of timer cycles without a returned message after which an empty keep-alive
        /// message is signalled.
        /// </summary>
        private uint m_maxKeepAliveCount;
        /// <summary>
        /// Cap on notifications per message in ConstructMessage; InnerPublish only cuts a message
        /// early while it is above zero.
        /// </summary>
        private uint m_maxNotificationsPerPublish;
        private bool m_publishingEnabled;
        private byte m_priority;

        // internal state.
        private long m_publishTimerBaseline;
        /// <summary>
        /// Next publish deadline, measured from m_publishTimerBaseline and advanced in whole
        /// intervals, so the cadence stays aligned to the first deadline.
        /// </summary>
        private long m_publishTimerExpiry;
        /// <summary>
        /// Timer cycles since Publish last returned a message; reset by Publish and by an interval
        /// change in Modify.
        /// </summary>
        private uint m_keepAliveCounter;
        /// <summary>
        /// Late cycles, counted only while m_waitingForPublish is set. Acknowledge, Republish,
        /// Modify, SetPublishingMode, SetTriggering, the item operations and a successful Publish
        /// reset it.
        /// </summary>
        private uint m_lifetimeCounter;

        // the messages that are waiting to be acknowledged by the client.
        private bool m_waitingForPublish;
        /// <summary>
        /// Whether the last Publish left further queued messages. Together with unsent entries in
        /// m_sentMessages it makes PublishTimerExpired report WaitingForPublish without advancing
        /// the timer.
        /// </summary>
        private bool m_moreNotifications;
        /// <summary>
        /// Retained messages in sequence order. Entries before m_lastSentMessage were returned by
        /// Publish and await acknowledgement; entries from it onward were built but not yet handed
        /// out.
        /// </summary>
        private List<NotificationMessage> m_sentMessages;
        /// <summary>
        /// Index of the next message in m_sentMessages to hand out. Example: with three retained
        /// messages and the value 2, acknowledging the entry at index 0 leaves two messages and the
        /// value 1, which still points at the same unsent message.
        /// </summary>
        private int m_lastSentMessage;
        /// <summary>
        /// Sequence number the next data or status message will carry. It starts at 1, is advanced
        /// by Utils.IncrementIdentifier after each use and is mirrored into the diagnostics
        /// NextSequenceNumber. Keep-alive messages read it without advancing it.
        /// </summary>
        private long m_sequenceNumber;
        /// <summary>
        /// Upper bound on retained messages, from MaxMessageQueueSize; InnerPublish drops messages
        /// to stay within it.
        /// </summary>
        private uint m_maxMessageCount;

        // the items currently being monitored.
        private Dictionary<uint,LinkedListNode<MonitoredItem>> m_monitoredItems;
        /// <summary>
        /// m_monitoredItems maps each server item id to the item's linked-list node. That node is
        /// linked into this list while the item has nothing pending, into m_itemsToPublish once it
        /// has, or into neither after removal. Keeping the node itself lets OnReadyToPublish move
        /// an item between lists in constant time without searching.
        /// </summary>
        private LinkedList<MonitoredItem> m_itemsToCheck;
        /// <summary>
        /// Items reported ready by OnReadyToPublish or requeued by ResendData and Transfer.
        /// InnerPublish walks them in order and moves each item that published back to
        /// m_itemsToCheck.
        /// </summary>
        private LinkedList<MonitoredItem> m_itemsToPublish;

        // used to provide diagnostic information.
        private NodeId m_subscriptionNodeId;
        /// <summary>
        /// Diagnostics model bound to the subscription's diagnostics node. The same object serves
        /// as the monitor for every diagnostics update, and DiagnosticsLock hands it out so callers
        /// can lock it too.
        /// </summary>
        private SubscriptionDiagnosticsModel m_diagnostics;
        /// <summary>
        /// True while ConditionRefresh or ConditionRefresh2 is calling into the node manager;
        /// ValidateConditionRefresh rejects a new refresh while it is set.
        /// </summary>
        bool m_refreshInProgress = false;
        /// <summary>
        /// Set by Delete or PublishTimeout and not cleared anywhere in this class. It makes
        /// VerifySession throw BadSubscriptionIdInvalid and Publish return null.
        /// </summary>
        private bool m_expired;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Subscription"/> class.
        /// </summary>
        public Subscription(
            ServerManager server,
            Session session,
            SubscriptionLimits limits,
            uint subscriptionId,
            double publishingInterval,
            uint maxLifetimeCount,
            uint maxKeepAliveCount,
            uint maxNotificationsPerPublish,
            byte priority,
            bool publishingEnabled)
        {
            // All three are required because the constructor reads the message queue size from the
            // limits, the session id and the server's node managers right away.
            if (server == null) throw new ArgumentNullException("server");
            if (session == null) throw new ArgumentNullException("session");
            if (limits == null) throw new ArgumentNullException("limits");
                       
            m_server = server;
            m_session = session;
            m_limits = limits;

            // initialize publishing parameters.
            m_id = subscriptionId;
            m_publishingInterval = publishingInterval;
            m_maxLifetimeCount = maxLifetimeCount;
            m_maxKeepAliveCount = maxKeepAliveCount;
            m_maxNotificationsPerPublish = maxNotificationsPerPublish;
            m_publishingEnabled = publishingEnabled;
            m_priority = priority;

            // initialize internal state.
            m_publishTimerBaseline = Utils.GetTickCount();
            // The first deadline is one interval past the baseline, so PublishTimerExpired reports
            // nothing new until at least one interval after construction.
            m_publishTimerExpiry = (long)publishingInterval;
            
            // Starting one below the maximum means the first elapsed cycle raises the counter to
            // the maximum. A subscription with no data therefore signals its first keep-alive on
            // the first deadline instead of after a full keep-alive period.
            m_keepAliveCounter = maxKeepAliveCount-1;
            m_lifetimeCounter = 0;

            m_waitingForPublish = false;
            // The retained message queue length is fixed at construction from the limits; Modify
            // does not change it.
            m_maxMessageCount = limits.MaxMessageQueueSize;
            m_sentMessages = new List<NotificationMessage>();
            
            // initialize monitored item collections.
            m_monitoredItems = new Dictionary<uint,LinkedListNode<MonitoredItem>>();
            m_itemsToCheck = new LinkedList<MonitoredItem>();
            m_itemsToPublish = new LinkedList<MonitoredItem>();

            // initialize diagnostics.
            m_refreshInProgress = false;
            // Sequence numbers start at 1, and Acknowledge treats 0 as invalid.
            m_sequenceNumber = 1;
            // The configured parameters are copied and every counter is zeroed explicitly, so the
            // diagnostics node shows the initial state before the first publish.
            m_diagnostics = new SubscriptionDiagnosticsModel(m_server);
            m_diagnostics.SessionId = m_session.Id;
            m_diagnostics.SubscriptionId = m_id;
            m_diagnostics.Priority = priority;
            m_diagnostics.PublishingInterval = publishingInterval;
            m_diagnostics.MaxKeepAliveCount = maxKeepAliveCount;
            m_diagnostics.MaxLifetimeCount = maxLifetimeCount;
            m_diagnostics.MaxNotificationsPerPublish = maxNotificationsPerPublish;
            m_diagnostics.PublishingEnabled = publishingEnabled;
            m_diagnostics.ModifyCount = 0;
            m_diagnostics.EnableCount = 0;
            m_diagnostics.DisableCount = 0;
            m_diagnostics.RepublishRequestCount = 0;
            m_diagnostics.RepublishMessageRequestCount = 0;
            m_diagnostics.RepublishMessageCount = 0;
            m_diagnostics.TransferRequestCount = 0;
            m_diagnostics.TransferredToSameClientCount = 0;
            m_diagnostics.TransferredToAltClientCount = 0;
            m_diagnostics.PublishRequestCount = 0;
            m_diagnostics.DataChangeNotificationsCount = 0;
            m_diagnostics.EventNotificationsCount = 0;
            m_diagnostics.NotificationsCount = 0;
            m_diagnostics.LatePublishRequestCount = 0;
            m_diagnostics.CurrentKeepAliveCount = 0;
            m_diagnostics.CurrentLifetimeCount = 0;
            m_diagnostics.UnacknowledgedMessageCount = 0;
            m_diagnostics.DiscardedMessageCount = 0;
            m_diagnostics.MonitoredItemCount = 0;
            m_diagnostics.DisabledMonitoredItemCount = 0;
            m_diagnostics.MonitoringQueueOverflowCount = 0;
            m_diagnostics.EventQueueOverFlowCount = 0;
            // Mirrors the sequence number that the first message will carry.
            m_diagnostics.NextSequenceNumber = (uint)m_sequenceNumber;

            // Describes a variable under the server's SubscriptionDiagnosticsArray, typed
            // SubscriptionDiagnosticsType and browse-named with the subscription id, through which
            // the diagnostics model is exposed.
            AddNodeSettings settings = new AddNodeSettings();
            settings.BrowseName = (QualifiedName)m_id.ToString();
            settings.ParentNodeId = VariableIds.Server_ServerDiagnostics_SubscriptionDiagnosticsArray;
            settings.ReferenceTypeId = ReferenceTypeIds.HasComponent;
            settings.TypeDefinitionId = VariableTypeIds.SubscriptionDiagnosticsType;
            settings.Attributes = new VariableAttributes();

            // The returned node id is kept in m_subscriptionNodeId. Transfer later uses it to move
            // references between sessions, and Delete uses it to unlink and remove the node.
            m_server.RootNodeManager.AddNode(
                server.DefaultRequestContext,
                settings,
                out m_subscriptionNodeId);

            // Binds the diagnostics model to the new node and keeps the handle for
            // UnlinkModelFromNode in Delete. The following calls link the node under the session's
            // own subscription diagnostics array and copy the session's node permission onto it,
            // so that session can read it.
            m_diagnostics.ModelHandle = m_server.RootNodeManager.LinkModelToNode(
                m_subscriptionNodeId,
                m_diagnostics,
                null,
                null,
                1000);

            // record a reference to the subscription from the session diagnostics object.
            m_server.RootNodeManager.AddReference(
                server.DefaultRequestContext,
                m_session.SubscriptionDiagnosticsArrayNodeId,
                ReferenceTypeIds.HasComponent,
                false,
                m_subscriptionNodeId,
                true);

            // allow session to view the subscription diagnostics.
            m_server.RootNodeManager.CoreNodeManager.SetNodePermissions(
                m_subscriptionNodeId,
                m_server.RootNodeManager.CoreNodeManager.GetNodePermission(m_session.Id),
                true);
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Frees any unmanaged resources.
        /// </summary>
        public void Dispose() 
        {
            // Standard dispose pattern; SuppressFinalize is called because Dispose(true) has
            // already done the cleanup.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing) 
        {
            // Only clears the collections under m_lock, dropping references to items and messages.
            // The diagnostics node and the monitoring registered with IO managers are removed by
            // Delete, not here.
            if (disposing)
            {
                lock (m_lock)
                {
                    m_monitoredItems.Clear();
                    m_sentMessages.Clear();
                    m_itemsToCheck.Clear();
                    m_itemsToPublish.Clear();
                }
            }
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Gets the session that owns the subscription.
        /// </summary>
        public Session Session
        {
            get { return m_session; }
        }

        /// <summary>
        /// Gets the id for the subscription.
        /// </summary>
        public uint Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Gets the id for the session that owns the subscription.
        /// </summary>
        public NodeId SessionId
        {
            get 
            {
                // Read under m_lock because Transfer replaces m_session.
                lock (m_lock)
                {
                    if (m_session == null)
                    {
                        return null;
                    }

                    return m_session.Id;
                }
            }
        }

        /// <summary>
        /// Gets the object used to lock the diagnostics.
        /// </summary>
        public object DiagnosticsLock
        {
            // Returns the diagnostics model itself, the object this class locks around each
            // diagnostics update.
            get { return m_diagnostics; }
        }

        /// <summary>
        /// Gets the diagnostics for the subscription.
        /// </summary>
        public SubscriptionDiagnosticsModel Diagnostics
        {
            get { return m_diagnostics; }
        }

        /// <summary>
        /// Gets the publishing interval.
        /// </summary>
        public double PublishingInterval
        {
            get
            {
                // Locked because Modify can change the interval from another thread.
                lock (m_lock)
                {
                    return m_publishingInterval;
                }
            }
        }

        /// <summary>
        /// Gets the number of monitored items.
        /// </summary>
        public int MonitoredItemCount
        {
            get
            {
                lock (m_lock)
                {
                    // Counts dictionary entries, which include items whose creation has begun but
                    // has not completed.
                    return m_monitoredItems.Count;
                }
            }
        }

        /// <summary>
        /// Gets the importance of the subscription.
        /// </summary>
        public byte Priority
        {
            // Read without m_lock; Modify writes it under the lock.
            get { return m_priority; }
        }

        /// <summary>
        /// Deletes the subscription.
        /// </summary>
        public void Delete(RequestContext context)
        {
            // Tears the subscription down. It marks it expired, removes its diagnostics node,
            // detaches every linked monitored item and asks each IO or event manager to stop
            // monitoring. Exceptions are traced and swallowed, so the caller gets no failure
            // signal.
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("=> Subscription.Delete");

            try
            {
                // Set first so concurrent requests fail in VerifySession and Publish returns null
                // while teardown proceeds.
                m_expired = true;

                // The model is unlinked before the node is deleted, using the handle kept by the
                // constructor.
                m_server.RootNodeManager.UnlinkModelFromNode(
                    m_subscriptionNodeId,
                    m_diagnostics.ModelHandle);

                // delete node.
                m_server.RootNodeManager.DeleteNode(m_server.DefaultRequestContext, m_subscriptionNodeId, true);

                // Handles are gathered under m_lock, but the managers are called only after the
                // lock is released.
                List<MonitoredItemHandle> monitoredItems = new List<MonitoredItemHandle>();

                lock (m_lock)
                {
                    // copy list of monitored items.
                    while (m_itemsToCheck.Count > 0)
                    {
                        // Draining both lists collects the handle of each linked item and leaves
                        // both lists empty.
                        LinkedListNode<MonitoredItem> current = m_itemsToCheck.First;
                        m_itemsToCheck.RemoveFirst();
                        monitoredItems.Add(current.Value.ItemHandle);
                    }

                    while (m_itemsToPublish.Count > 0)
                    {
                        LinkedListNode<MonitoredItem> current = m_itemsToPublish.First;
                        m_itemsToPublish.RemoveFirst();
                        monitoredItems.Add(current.Value.ItemHandle);
                    }
                    
                    // mark items as deleted.
                    foreach (LinkedListNode<MonitoredItem> current in m_monitoredItems.Values)
                    {
                        // Marks each registered item deleted; InnerPublish's triggered-item loop
                        // reads this flag on items it still holds.
                        current.Value.Deleted = true;
                    }

                    // remove to break the cyclic reference between the item and subscription.
                    m_monitoredItems.Clear();
                }

                // start transactions to delete monitored items.
                List<MonitoredItemOperationHandle> indexes = new List<MonitoredItemOperationHandle>(monitoredItems.Count);

                // need to aggregate the transactions for each IO manager to avoid deadlocks.
                Dictionary<IIOManager, TransactionHandle> ioTransactions = new Dictionary<IIOManager, TransactionHandle>();
                // One transaction per manager instance. The first item for a manager opens it, and
                // later items for the same manager join it.
                Dictionary<IEventManager, TransactionHandle> eventTransactions = new Dictionary<IEventManager, TransactionHandle>();
                
                // Index records the item's position in monitoredItems, and the total item count is
                // passed to each Begin...Transaction.
                for (int ii = 0; ii < monitoredItems.Count; ii++)
                {
                    MonitoredItemHandle handle = monitoredItems[ii];

                    // A null handle names no manager, so the item is skipped.
                    if (handle == null)
                    {
                        continue;
                    }

                    // Data items go to their IIOManager, all others to their IEventManager.
                    if (handle.ItemType == MonitoredItemType.Data)
                    {
                        TransactionHandle transaction = null;

                        if (!ioTransactions.TryGetValue(handle.IOManager, out transaction))
                        {
                            // If the manager refuses the transaction, this item is skipped and
                            // nothing is stored, so the next item for the same manager tries to
                            // open a transaction again.
                            if (StatusCode.IsBad(handle.IOManager.BeginDataTransaction(
                                context,
                                (uint)monitoredItems.Count,
                                0,
                                TimestampsToReturn.Neither,
                                TransactionType.DeleteMonitoredItems,
                                (StopMonitoringCompleteEventHandler)OnDeleteMonitoredItemsComplete,
                                null,
                                out transaction)))
                            {
                                continue;
                            }

                            ioTransactions.Add(handle.IOManager, transaction);
                        }

                        // The operation handle carries its transaction so the stop calls below are
                        // grouped under it.
                        indexes.Add(new MonitoredItemOperationHandle(handle)
                        {
                            Index = ii,
                            Transaction = transaction
                        });
                    }
                    else
                    {
                        TransactionHandle transaction = null;

                        // Event items follow the same pattern with the event manager's
                        // transaction.
                        if (!eventTransactions.TryGetValue(handle.EventManager, out transaction))
                        {
                            if (StatusCode.IsBad(handle.EventManager.BeginEventTransaction(
                                context,
                                (uint)monitoredItems.Count,
                                TransactionType.DeleteMonitoredItems,
                                (StopMonitoringCompleteEventHandler)OnDeleteMonitoredItemsComplete,
                                null,
                                out transaction)))
                            {
                                continue;
                            }

                            eventTransactions.Add(handle.EventManager, transaction);
                        }

                        indexes.Add(new MonitoredItemOperationHandle(handle)
                        {
                            Index = ii,
                            Transaction = transaction
                        });
                    }
                }

                // nothing to stop.
                if (indexes.Count == 0)
                {
                    // No stop was started, so no transaction needs finishing.
                    return;
                }

                // call IO manager(s).
                for (int ii = 0; ii < indexes.Count; ii++)
                {
                    MonitoredItemOperationHandle handle = indexes[ii];

                    // Event operations are recognised by a non-null EventManager; the rest are
                    // data operations.
                    if (handle.EventManager == null)
                    {
                        handle.IOManager.BeginStopDataMonitoring(handle);
                        continue;
                    }

                    handle.EventManager.BeginStopEventMonitoring(handle);
                }

                // finish transactions.
                foreach (KeyValuePair<IIOManager, TransactionHandle> transaction in ioTransactions)
                {
                    // Every stop is issued before any transaction is finished.
                    // OnDeleteMonitoredItemsComplete was registered as the completion handler when
                    // each transaction was opened.
                    transaction.Key.FinishDataTransaction(transaction.Value);
                }

                foreach (KeyValuePair<IEventManager, TransactionHandle> transaction in eventTransactions)
                {
                    transaction.Key.FinishEventTransaction(transaction.Value);
                }
            }
            catch (Exception e)
            {
                // Errors are traced at error level instead of being rethrown.
                TraceBase<TraceServerInternalModuleInfo>.Error(e, "Delete subscription failed.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("<= Subscription.Delete");
            }
        }
        
        /// <summary>
        /// Called when all of the monitored items are deleted.
        /// </summary>
        private void OnDeleteMonitoredItemsComplete(MonitoredItemOperationHandle operationHandle, object callbackData, StatusCode result, bool doNotBlockThread)
        {
            // Completion handler for the teardown transactions opened in Delete. It only traces
            // entry and exit, because the items were detached and marked deleted before the
            // managers were called.
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("=> Subscription.OnDeleteMonitoredItemsComplete");

            try
            {
                // any additional logic to clean up subscription can be added here.
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("<= Subscription.OnDeleteMonitoredItemsComplete");
            }
        }

        /// <summary>
        /// Ticks the publishing timer and returns the resulting publishing state.
        /// </summary>
        public PublishingState PublishTimerExpired()
        {
            // Called on each timer tick to advance the keep-alive and lifetime counters and report
            // whether a Publish is due. It returns WaitingForPublish while queued messages or a
            // signal are outstanding, Expired once the lifetime is used up, NotificationsAvailable
            // for data or a keep-alive, and Idle otherwise.
            lock (m_lock)
            {
                // Elapsed time since construction, on the same baseline as m_publishTimerExpiry.
                long now = Utils.GetTickCount() - m_publishTimerBaseline;

                // While the previous Publish left unsent messages, the deadline is not advanced
                // and no counter changes; the next Publish hands out the next queued message.
                if (m_moreNotifications && m_lastSentMessage < m_sentMessages.Count)
                {
                    return PublishingState.WaitingForPublish;
                }

                if (m_publishTimerExpiry < now)
                {
                    // Steps the deadline forward by whole intervals until it lies ahead of now,
                    // collapsing missed ticks. Example: interval 100, deadline 100 and now 350
                    // step through 200 and 300 to 400, and the counters below still advance only
                    // once.
                    while (m_publishTimerExpiry < now)
                    {
                        m_publishTimerExpiry += (long)m_publishingInterval;
                    }

                    // A message was already signalled and no Publish cleared the flag, so this
                    // cycle counts as late.
                    if (m_waitingForPublish)
                    {
                        // Only late cycles count; a subscription with nothing signalled never
                        // moves toward expiry here.
                        m_lifetimeCounter++;

                        lock (m_diagnostics)
                        {
                            m_diagnostics.LatePublishRequestCount++;
                            m_diagnostics.CurrentLifetimeCount = m_lifetimeCounter;
                        }

                        // Example: with a maximum lifetime count of 3, three late cycles in a row
                        // with no resetting client call report Expired.
                        if (m_lifetimeCounter >= m_maxLifetimeCount)
                        {
                            return PublishingState.Expired;
                        }
                    }

                    // Counts this cycle toward the keep-alive; Publish resets it when it returns a
                    // message.
                    m_keepAliveCounter++;

                    lock (m_diagnostics)
                    {
                        m_diagnostics.CurrentKeepAliveCount = m_keepAliveCounter;
                    }

                    // Data is only signalled while publishing is enabled and a session owns the
                    // subscription; otherwise only the keep-alive check below can signal.
                    if (m_publishingEnabled && m_session != null)
                    {
                        // collect any notifications that are ready to publish.
                        LinkedListNode<MonitoredItem> current = m_itemsToPublish.First;
                        // Scans the ready list for an item whose IsReadyToPublish is set; one is
                        // enough, so the loop stops at the first.
                        bool hasPublishableItems = false;
                        while (current != null)
                        {
                            LinkedListNode<MonitoredItem> next = current.Next;

                            // Items can be in the ready list without being ready, for instance
                            // after a Publish call left them there; such items do not trigger a
                            // signal on their own.
                            if (current.Value.IsReadyToPublish)
                            {
                                hasPublishableItems = true;
                                break;
                            }

                            current = next;
                        }

                        // check if ready to send a notification.
                        if (hasPublishableItems)
                        {
                            // Setting the flag makes following cycles count as late until Publish
                            // clears it.
                            m_waitingForPublish = true;
                            return PublishingState.NotificationsAvailable;
                        }
                    }

                    // check for keep alive.
                    if (m_keepAliveCounter >= m_maxKeepAliveCount)
                    {
                        // No data is ready, but enough empty cycles passed for a keep-alive.
                        // InnerPublish produces it because it sees the same counter at or above
                        // the maximum.
                        m_waitingForPublish = true;
                        return PublishingState.NotificationsAvailable;
                    }

                    // The deadline passed, but neither data nor a keep-alive is due.
                    return PublishingState.Idle;
                }

                // Between deadlines an outstanding signal is reported again, so the caller keeps
                // waiting for a Publish.
                if (m_waitingForPublish)
                {
                    return PublishingState.WaitingForPublish;
                }

                // Between deadlines with nothing signalled the counters are left untouched.
                return PublishingState.Idle;
            }
        }

        /// <summary>
        /// Sets the session to null due to session closure.
        /// </summary>
        public void SessionClosed()
        {
            // Only the session id shown in the diagnostics is cleared, under the diagnostics lock;
            // m_session and the rest of the state are left as they are.
            lock (m_diagnostics)
            {
                m_diagnostics.SessionId = null;
            }
        }

        /// <summary>
        /// Makes sure the unacknowledged messages are resent with the last values for each item.
        /// </summary>
        public void ResendData(RequestContext context)
        {
            // Requeues every item's last value and moves idle items to the ready list, so the next
            // Publish resends current values. The calling session must own the subscription.
            lock (m_lock)
            {
                VerifySession(context);
                
                foreach (LinkedListNode<MonitoredItem> current in m_monitoredItems.Values)
                {
                    // Requeued for every registered item, including ones already in the ready
                    // list.
                    current.Value.RequeueLastValue();

                    // Nodes already in m_itemsToPublish or detached stay where they are; only idle
                    // items move, to the end of the ready list.
                    if (Object.ReferenceEquals(current.List, m_itemsToCheck))
                    {
                        current.List.Remove(current);
                        m_itemsToPublish.AddLast(current);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the subscription to the session in the request context and reports the sequence
        /// numbers still available. The new session needs an identity, and when an owner exists its
        /// identity must be non-anonymous with the same DisplayName; otherwise BadUserAccessDenied
        /// is returned with nothing changed. Client certificate thumbprints decide whether the
        /// transfer counts as same-client or alternate-client.
        /// </summary>
        public TransferResult Transfer(RequestContext context, bool sendInitialValues)
        {
            TransferResult result = new TransferResult();

            // Checked before taking m_lock, because it depends only on the request.
            if (context.Session == null || context.Session.Identity == null)
            {
                return new TransferResult()
                {
                    StatusCode = StatusCodes.BadUserAccessDenied
                };
            }

            // check if the subscription is being transferred to another user or back after the client restarts.
            bool transferredToSameClient = false;

            NodeId oldDiagnostics = null;

            lock (m_lock)
            {
                // These identity checks and the certificate comparison run only when an owning
                // session exists.
                if (m_session != null)
                {
                    // Anonymous owners are refused, so their subscriptions cannot be moved.
                    if (m_session.Identity == null || m_session.Identity.TokenType == UserTokenType.Anonymous)
                    {
                        return new TransferResult()
                        {
                            StatusCode = StatusCodes.BadUserAccessDenied
                        };
                    }

                    // Identities are compared by DisplayName only.
                    if (context.Session.Identity.DisplayName != m_session.Identity.DisplayName)
                    {
                        return new TransferResult()
                        {
                            StatusCode = StatusCodes.BadUserAccessDenied
                        };
                    }

                    // Both certificates present: compared by thumbprint.
                    if (context.Session.ClientCertificate != null && m_session.ClientCertificate != null)
                    {
                        transferredToSameClient = context.Session.ClientCertificate.Thumbprint == m_session.ClientCertificate.Thumbprint;
                    }
                    else
                    {
                        // Otherwise the two references are compared, so when only one side has a
                        // certificate the transfer counts as alternate-client.
                        transferredToSameClient = context.Session.ClientCertificate == m_session.ClientCertificate;
                    }

                    // Remembered so the diagnostics reference can be removed from the previous
                    // session's array after the lock is released.
                    oldDiagnostics = m_session.SubscriptionDiagnosticsArrayNodeId;
                }

                // Ownership changes here; from now on VerifySession accepts only the new session.
                m_session = context.Session;

                // build list of available sequence numbers.
                for (int ii = 0; ii <= m_lastSentMessage && ii < m_sentMessages.Count; ii++)
                {
                    // Lists the sent-but-unacknowledged messages plus the next unsent one.
                    // Example: four retained messages with m_lastSentMessage 2 give the sequence
                    // numbers at indices 0, 1 and 2.
                    result.AvailableSequenceNumbers.Add(m_sentMessages[ii].SequenceNumber);
                }
                    
                // re-send the current value to any no-reporting items.
                if (sendInitialValues)
                {
                    // With sendInitialValues each item's last value is queued again and idle items
                    // move to the ready list, as in ResendData.
                    foreach (LinkedListNode<MonitoredItem> current in m_monitoredItems.Values)
                    {
                        current.Value.RequeueLastValue();

                        if (Object.ReferenceEquals(current.List, m_itemsToCheck))
                        {
                            current.List.Remove(current);
                            m_itemsToPublish.AddLast(current);
                        }
                    }

                    // Traced with the new owner's session id.
                    TraceBase<TraceServerModuleInfo>.Error("PUBLISH TRANSFERRED {0}", this.Session.Id);
                }
            }

            // Node manager calls are made outside m_lock. The reference from the old session's
            // array is removed before a reference from the new session's array is added.
            if (oldDiagnostics != null)
            {
                m_server.RootNodeManager.DeleteReference(
                    m_server.DefaultRequestContext,
                    oldDiagnostics,
                    ReferenceTypeIds.HasComponent,
                    false,
                    m_subscriptionNodeId,
                    true);
            }

            // record a reference from the subscription to the session diagnostics object.
            m_server.RootNodeManager.AddReference(
                m_server.DefaultRequestContext,
                m_session.SubscriptionDiagnosticsArrayNodeId,
                ReferenceTypeIds.HasComponent,
                false,
                m_subscriptionNodeId,
                true);

            // Transfer counters are updated only after every check passed, so rejected transfers
            // are not counted.
            lock (m_diagnostics)
            {
                m_diagnostics.SessionId = m_session.Id;
                // Each accepted transfer adds to exactly one of the same-client and
                // alternate-client counters.
                m_diagnostics.TransferRequestCount++;

                if (transferredToSameClient)
                {
                    m_diagnostics.TransferredToSameClientCount++;
                }
                else
                {
                    m_diagnostics.TransferredToAltClientCount++;
                }
            }

            return result;
        }

        /// <summary>
        /// Both reset helpers mirror the counter into diagnostics; their callers already hold
        /// m_lock.
        /// </summary>
        private void ResetKeepaliveCount()
        {
            m_keepAliveCounter = 0;

            lock (m_diagnostics)
            {
                m_diagnostics.CurrentKeepAliveCount = 0;
            }
        }

        /// <summary>
        /// Called by most client operations, so any valid request keeps the subscription from
        /// expiring.
        /// </summary>
        private void ResetLifetimeCount()
        {
            m_lifetimeCounter = 0;

            lock (m_diagnostics)
            {
                m_diagnostics.CurrentLifetimeCount = 0;
            }
        }

        /// <summary>
        /// Acknowledges the specified sequence number.
        /// </summary>
        public StatusCode Acknowledge(RequestContext context, uint sequenceNumber)
        {
            // The Server shall check if it has already sent a NotificationMessage with the same sequence number.
            // If yes, the includes code Good in the results.
            // If no and no special error occurred, then the Server returns Bad_SequenceNumberUnknown.
            lock (m_lock)
            {
                // Removes the retained message with the given sequence number. It returns Good
                // when found, BadSequenceNumberInvalid for 0 and BadSequenceNumberUnknown
                // otherwise, and the lifetime counter is reset once the session check passes.
                VerifySession(context);
                ResetLifetimeCount();

                // check the list of messages being acknowledged.
                for (int ii = 0; ii < m_sentMessages.Count; ii++)
                {
                    // found the message.
                    if (m_sentMessages[ii].SequenceNumber == sequenceNumber)
                    {
                        // update ack info.
                        if (m_lastSentMessage > ii)
                        {
                            // Keeps m_lastSentMessage on the same unsent message after the list
                            // shrinks; removing an entry at or after it leaves the index
                            // unchanged.
                            m_lastSentMessage--;
                        }

                        // remove message.
                        m_sentMessages.RemoveAt(ii);
                        // Only the first match is removed, and the search stops there.
                        return StatusCodes.Good;
                    }
                }

                // check if the sequence number is out of range.
                if (sequenceNumber == 0)
                {
                    // Checked after the search, so a 0 that is not retained is reported as invalid
                    // instead of unknown.
                    return StatusCodes.BadSequenceNumberInvalid;
                }

                // sequence number is no longer in the queue.
                return StatusCodes.BadSequenceNumberUnknown;
            }
        }

        /// <summary>
        /// Publishes the notifications for the subscription and returns them in a response message.
        /// </summary>
        public NotificationMessage Publish(
            RequestContext context, 
            out UInt32Collection availableSequenceNumbers,
            out bool moreNotifications)
        {
            // Handles a publish request. It clears the waiting flag, lets InnerPublish choose a
            // queued or new message, and on a non-null result resets the keep-alive and lifetime
            // counters. It returns null when the subscription has expired or InnerPublish has
            // nothing to send.
            if (context == null) throw new ArgumentNullException("context");
            
            NotificationMessage message = null;

            lock (m_lock)
            {
                moreNotifications = false;
                availableSequenceNumbers = null;

                // check if subscription is timing out.
                if (m_expired)
                {
                    // An expired subscription answers with no message and leaves both out values
                    // at their defaults.
                    return null;
                }

                try
                {
                    // Every accepted request is counted, including ones that return no message.
                    lock (m_diagnostics)
                    {
                        m_diagnostics.PublishRequestCount++;
                    }

                    // Cleared before building; InnerPublish sets it again when more messages
                    // remain.
                    m_waitingForPublish = false;

                    // InnerPublish runs under m_lock and may throw from VerifySession.
                    message = InnerPublish(context, out availableSequenceNumbers, out moreNotifications);

                    // update diagnostics.
                    lock (m_diagnostics)
                    {
                        // The count includes the message being returned, because InnerPublish
                        // lists it among the available numbers.
                        m_diagnostics.UnacknowledgedMessageCount = (uint)availableSequenceNumbers.Count;
                    }
                }
                finally
                {
                    // Runs even when InnerPublish throws; the counters and m_moreNotifications
                    // change only when a message is actually returned.
                    if (message != null)
                    {
                        // reset state variables.
                        ResetKeepaliveCount();
                        // Lets PublishTimerExpired hold back its timer while queued messages
                        // remain.
                        m_moreNotifications = moreNotifications;
                        ResetLifetimeCount();
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// Marks the subscription as expired.
        /// </summary>
        public void PublishTimeout()
        {
            // Sets the expired flag without taking m_lock; the node and items stay until Delete
            // removes them.
            m_expired = true;
        }

        /// <summary>
        /// Builds a message with one StatusChangeNotification holding the given status. It consumes
        /// a sequence number like a data message but is not added to m_sentMessages, so Acknowledge
        /// and Republish cannot find it.
        /// </summary>
        public NotificationMessage NewStatusMessage(StatusCode status)
        {
            NotificationMessage message = null;

            lock (m_lock)
            {
                message = new NotificationMessage();

                // Uses the current number and then advances it, under m_lock like
                // ConstructMessage.
                message.SequenceNumber = (uint)m_sequenceNumber;
                message.PublishTime = DateTime.UtcNow;
                Utils.IncrementIdentifier(ref m_sequenceNumber);

                lock (m_diagnostics)
                {
                    m_diagnostics.NextSequenceNumber = (uint)m_sequenceNumber;
                }

                StatusChangeNotification notification = new StatusChangeNotification();
                notification.Status = status;

                // The notification is wrapped in an ExtensionObject, the same way data and event
                // notifications are added.
                message.NotificationData.Add(new ExtensionObject(notification));
            }

            return message;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Publishes the notifications for the subscription and returns them in a response message.
        /// </summary>
        private NotificationMessage InnerPublish(
            RequestContext context, 
            out UInt32Collection availableSequenceNumbers,
            out bool moreNotifications)
        {
            // Called by Publish under m_lock. It first hands out the next retained unsent message;
            // otherwise it drains ready items into queues, splits them into messages of at most
            // m_maxNotificationsPerPublish, enforces the queue size and returns the first new
            // message. With nothing to send it returns a keep-alive when due, and null otherwise.
            VerifySession(context);

            // Evaluated before anything changes. With publishing enabled it decides whether an
            // empty cycle yields a keep-alive or null.
            bool keepAlive = m_keepAliveCounter >= m_maxKeepAliveCount;
            availableSequenceNumbers = new UInt32Collection();
            moreNotifications = false;

            // check if the previous message needs to be republished.
            if (m_lastSentMessage < m_sentMessages.Count)
            {
                // build list of available sequence numbers.
                for (int ii = 0; ii <= m_lastSentMessage && ii < m_sentMessages.Count; ii++)
                {
                    // The retained-message branch lists numbers up to and including the message it
                    // returns.
                    availableSequenceNumbers.Add(m_sentMessages[ii].SequenceNumber);
                }
                    
                // More remain when the message returned is not the last retained one. Example:
                // four retained with m_lastSentMessage 1 lists indices 0 and 1, sets the flag
                // since 1 < 3, returns message 1 and moves the index to 2.
                m_waitingForPublish = moreNotifications = m_lastSentMessage < m_sentMessages.Count-1;

                // Queued messages are handed out one per call before any new notifications are
                // collected.
                return m_sentMessages[m_lastSentMessage++];
            }

            // New messages built in this call, oldest first.
            List<NotificationMessage> messages = new List<NotificationMessage>();

            // check if publishing is enabled.
            if (m_publishingEnabled)
            {
                // save the start time - used for checking if processing time has exceeded limits.
                DateTime startTime = DateTime.UtcNow;

                // collect any notifications that are ready to publish.
                Queue<EventFieldList> events = new Queue<EventFieldList>();
                // Events and data changes are collected across all ready items into two shared
                // queues, so one message can hold notifications from many items.
                Queue<MonitoredItemNotification> datachanges = new Queue<MonitoredItemNotification>();
                // Walks the ready list from its front, so items that became ready earlier publish
                // first.
                LinkedListNode<MonitoredItem> current = m_itemsToPublish.First;

                while (current != null)
                {
                    LinkedListNode<MonitoredItem> next = current.Next;
                    MonitoredItem monitoredItem = current.Value;
                    bool itemCompleted = true;

                    // Each item is asked for data changes first and, only if that returns false,
                    // for events. An item for which both return false stays in the ready list for
                    // the next Publish.
                    if (!monitoredItem.Publish(context, datachanges))
                    {
                        if (!monitoredItem.Publish(context, events))
                        {
                            itemCompleted = false;
                        }
                    }

                    // Items that published go back to the end of the idle list until
                    // OnReadyToPublish reports them again.
                    if (itemCompleted)
                    {
                        m_itemsToPublish.Remove(current);
                        m_itemsToCheck.AddLast(current);
                    }

                    // Items linked by SetTriggering publish alongside the triggering item, data
                    // changes first then events, without being moved between lists.
                    if (monitoredItem.TriggeredItems != null)
                    {
                        List<MonitoredItem> itemsToRemove = null;

                        for (int ii = 0; ii < monitoredItem.TriggeredItems.Count; ii++)
                        {
                            if (monitoredItem.Deleted)
                            {
                                if (itemsToRemove == null)
                                {
                                    itemsToRemove = new List<MonitoredItem>();
                                }

                                itemsToRemove.Add(monitoredItem);
                                continue;
                            }

                            if (!monitoredItem.TriggeredItems[ii].Publish(context, datachanges))
                            {
                                monitoredItem.TriggeredItems[ii].Publish(context, events);
                            }
                        }

                        if (itemsToRemove != null)
                        {
                            for (int ii = 0; ii < itemsToRemove.Count; ii++)
                            {
                                for (int jj = 0; jj < monitoredItem.TriggeredItems.Count; jj++)
                                {
                                    if (Object.ReferenceEquals(monitoredItem.TriggeredItems[jj], itemsToRemove[ii]))
                                    {
                                        monitoredItem.TriggeredItems.RemoveAt(jj);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // check if the notification contains the maximum unit of notifications.
                    if (m_maxNotificationsPerPublish > 0 && events.Count + datachanges.Count > m_maxNotificationsPerPublish)
                    {
                        // Once the queued total passes the cap, one message is cut from the
                        // queues, and the counts before and after credit the diagnostics. Example:
                        // cap 100 with 30 events and 90 data changes queued yields 30 events and
                        // 70 data changes, leaving 20 data changes.
                        int eventsProcessed = events.Count;
                        int datanotificationsProcessed = datachanges.Count;
                        int notificationCount = 0;
                        NotificationMessage notificationMessage = ConstructMessage(context, events, datachanges, out notificationCount);
                        messages.Add(notificationMessage);

                        // update diagnostics.
                        lock (m_diagnostics)
                        {
                            m_diagnostics.DataChangeNotificationsCount += (uint)(datanotificationsProcessed - datachanges.Count);
                            m_diagnostics.EventNotificationsCount += (uint)(eventsProcessed - events.Count);
                            m_diagnostics.NotificationsCount += (uint)notificationCount;
                        }
                    }

                    // next was read before the current node moved, so moving it does not disturb
                    // the walk.
                    current = next;
                }

                // Drains what remains into further messages of up to the cap. Example: cap 100 and
                // 250 queued notifications give messages of 100, 100 and 50.
                while (events.Count + datachanges.Count > 0)
                {
                    int eventsProcessed = events.Count;
                    int datanotificationsProcessed = datachanges.Count;
                    int notificationCount = 0;
                    NotificationMessage notificationMessage = ConstructMessage(context, events, datachanges, out notificationCount);
                    messages.Add(notificationMessage);

                    // update diagnostics.
                    lock (m_diagnostics)
                    {
                        m_diagnostics.DataChangeNotificationsCount += (uint)(datanotificationsProcessed - datachanges.Count);
                        m_diagnostics.EventNotificationsCount += (uint)(eventsProcessed - events.Count);
                        m_diagnostics.NotificationsCount += (uint)notificationCount;
                    }
                }

                // check if no notifications yet. use keep alive instead.
                if (!keepAlive && messages.Count == 0)
                {
                    // Publishing is enabled, nothing was queued and no keep-alive is due, so
                    // Publish returns null and resets no counters.
                    return null;
                }

                DateTime finishTime = DateTime.UtcNow;

                // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds; collection
                // taking over 200 ms is traced.
                double elapsed = (finishTime.Ticks-startTime.Ticks)/10000.0;

                if (elapsed > 200)
                {
                    TraceState(String.Format("PUBLISHING DELAY ({0}ms)", elapsed));
                }
            }

            // no values returns a single heartbeat message.
            if (messages.Count == 0)
            {
                // Keep-alive message with no notification data. It is not retained, and with
                // publishing disabled every call without a queued message ends here.
                NotificationMessage first = new NotificationMessage();

                // The sequence number is read but not advanced, so the next data message carries
                // the same number.
                first.SequenceNumber = (uint)m_sequenceNumber;
                first.PublishTime = DateTime.UtcNow;
                
                // Still lists the retained sequence numbers, so the client learns what it can
                // acknowledge.
                for (int ii = 0; ii <= m_lastSentMessage && ii < m_sentMessages.Count; ii++)
                {
                    availableSequenceNumbers.Add(m_sentMessages[ii].SequenceNumber);
                }
                    
                return first;
            }

            // check if maximum message queue size has been exceeded.
            if (messages.Count > m_maxMessageCount)
            {
                TraceBase<TraceServerModuleInfo>.Error("WARNING: QUEUE OVERFLOW. Dropping {2} Messages. Increase MaxMessageQueueSize. SubId={0}, MaxMessageQueueSize={1}", m_id, m_maxMessageCount, messages.Count - (int)m_maxMessageCount);
                // If one call produced more messages than the queue may hold, the oldest new ones
                // are dropped first. Example: limit 10 with 13 new messages removes the first 3.
                messages.RemoveRange(0, messages.Count - (int)m_maxMessageCount);
            }

            // check if the any messages need to be dropped.
            if (m_sentMessages.Count + messages.Count >= m_maxMessageCount)
            {
                // The new messages must fit among the retained ones; the count of new messages is
                // added to DiscardedMessageCount.
                lock (m_diagnostics)
                {
                    m_diagnostics.DiscardedMessageCount += (uint)messages.Count;
                }

                // drop all messages.
                if (m_maxMessageCount <= messages.Count)
                {
                    // When the new messages alone fill the limit, every retained message is
                    // dropped.
                    TraceBase<TraceServerModuleInfo>.Info("CLEARED DROPPED {0}", m_sentMessages.Count);
                    m_sentMessages.Clear();
                }

                // drop oldest messages.
                else
                {
                    TraceBase<TraceServerModuleInfo>.Info("CLEARED DROPPED {0}", m_sentMessages.Count);
                    // Otherwise as many of the oldest retained messages are removed as there are
                    // new ones. Example: limit 10, 8 retained and 3 new give 11, which is at least
                    // 10, so the 3 oldest go and 8 remain after adding.
                    m_sentMessages.RemoveRange(0, Math.Min(messages.Count, m_sentMessages.Count));
                    
                }
            }

            // save messages.
            m_lastSentMessage = m_sentMessages.Count;
            // This point is reached only when every retained message was already handed out, so
            // the current count is the index of the first new message, the next to hand out.
            m_sentMessages.AddRange(messages);

            // More remain when more than one message was built; the waiting flag is set as well,
            // so later ticks count as late until the next Publish.
            m_waitingForPublish = moreNotifications = (messages.Count > 1);
            
            // build list of available sequence numbers.
            for (int ii = 0; ii <= m_lastSentMessage && ii < m_sentMessages.Count; ii++)
            {
                // As in the other branches, the listed numbers end with the message about to be
                // returned.
                availableSequenceNumbers.Add(m_sentMessages[ii].SequenceNumber);
            }

            // publish the first pending message.
            return m_sentMessages[m_lastSentMessage++];
        }
        
        /// <summary>
        /// Constructs a message from the queued notifications.
        /// </summary>
        private NotificationMessage ConstructMessage(
            RequestContext context, 
            Queue<EventFieldList> events, 
            Queue<MonitoredItemNotification> datachanges, 
            out int notificationCount)
        {
            // Builds one message from the shared queues, taking events first and then data changes
            // until m_maxNotificationsPerPublish notifications are in it, and leaves the rest
            // queued for the caller. notificationCount returns how many were taken.
            notificationCount = 0;

            NotificationMessage message = new NotificationMessage();

            // Each constructed message consumes a sequence number, and the diagnostics mirror the
            // next one.
            message.SequenceNumber = (uint)m_sequenceNumber;
            message.PublishTime = DateTime.UtcNow;
            Utils.IncrementIdentifier(ref m_sequenceNumber);

            lock (m_diagnostics)
            {
                m_diagnostics.NextSequenceNumber = (uint)m_sequenceNumber;
            }

            // add any events to the notification.
            if (events.Count > 0 && notificationCount < m_maxNotificationsPerPublish)
            {
                // An EventNotificationList is added only when at least one event fits.
                EventNotificationList notification = new EventNotificationList();
                                
                // Events are dequeued in arrival order until the queue is empty or the cap is
                // reached.
                while (events.Count > 0 && notificationCount < m_maxNotificationsPerPublish)
                {
                    notification.Events.Add(events.Dequeue());
                    notificationCount++;
                }

                message.NotificationData.Add(new ExtensionObject(notification));
            }

            // add any add any data change notification to the message.
            if (datachanges.Count > 0 && notificationCount < m_maxNotificationsPerPublish)
            {
                // Example: cap 10 with 4 events and 9 data changes queued gives 4 events and 6
                // data changes, leaving 3 data changes for the next message.
                bool diagnosticInfoExists = false;

                DataChangeNotification notification = new DataChangeNotification();
                    
                // Capacity is the queue length, which can exceed what fits; it only presizes the
                // collections.
                notification.MonitoredItems = new MonitoredItemNotificationCollection(datachanges.Count);
                notification.DiagnosticInfos = new DiagnosticInfoCollection(datachanges.Count);

                // Data changes get only the room the events left under the cap.
                while (datachanges.Count > 0 && notificationCount < m_maxNotificationsPerPublish)
                {
                    MonitoredItemNotification datachange = datachanges.Dequeue();
                    notification.MonitoredItems.Add(datachange);

                    // DiagnosticInfos runs parallel to MonitoredItems: one entry per data change,
                    // built from the value's status and the request's diagnostics masks when the
                    // status is not Good.
                    if(datachange.Value.StatusCode != StatusCodes.Good)
                    {
                        DiagnosticInfo diagnosticInfo = new DiagnosticInfo(
                        datachange.Value.StatusCode,
                        context.DiagnosticsMasks,
                        false,
                        context.DiagnosticsStrings);

                        notification.DiagnosticInfos.Add(diagnosticInfo);

                        diagnosticInfoExists = true;
                    }
                    else
                    {
                        // Null keeps the two collections aligned by index for Good values.
                        notification.DiagnosticInfos.Add(null);
                    }

                    notificationCount++;
                }
                
                // When every status was Good the list held only nulls, so it is emptied.
                if (!diagnosticInfoExists)
                {
                    notification.DiagnosticInfos.Clear();
                }

                message.NotificationData.Add(new ExtensionObject(notification));
            }

            return message;
        }
        
        /// <summary>
        /// Returns a message that has already been sent.
        /// </summary>
        public NotificationMessage Republish(
            RequestContext context, 
            uint retransmitSequenceNumber)
        {
            // Returns any message still retained in m_sentMessages with the requested sequence
            // number, whether or not it was handed out yet, and throws BadMessageNotAvailable when
            // none matches. The message stays retained; only Acknowledge removes it.
            if (context == null) throw new ArgumentNullException("context");

            // count total requests.
            lock (m_diagnostics)
            {
                m_diagnostics.RepublishMessageRequestCount++;
            }

            lock (m_lock)
            {
                // The session check and lifetime reset come before the search, so even a failed
                // republish keeps the subscription alive.
                VerifySession(context);
                ResetLifetimeCount();

                // update diagnostics.
                lock (m_diagnostics)
                {
                    m_diagnostics.RepublishRequestCount++;
                    m_diagnostics.RepublishMessageRequestCount++;
                }

                // Linear search in sequence order; the first match is returned.
                foreach (NotificationMessage message in m_sentMessages)
                {
                    // find the matching message.
                    if (message.SequenceNumber == retransmitSequenceNumber)
                    {
                        lock (m_diagnostics)
                        {
                            m_diagnostics.RepublishMessageCount++;
                        }

                        // The same object is returned, not a new message.
                        return message;
                    }
                }

                // check for invalid sequence number.
                throw new StatusException(StatusCodes.BadMessageNotAvailable);
            }
        }
        
        /// <summary>
        /// Modifies the parameters for the subscription.
        /// </summary>
        public void Modify(
            RequestContext context, 
            double publishingInterval,
            uint maxLifetimeCount,
            uint maxKeepAliveCount,
            uint maxNotificationsPerPublish,
            byte priority)
        {
            // Changes the publishing parameters in place under m_lock. The lifetime count is taken
            // as given, an interval change moves the pending deadline and resets keep-alive, and
            // diagnostics mirror the new values.
            lock (m_lock)
            {
                VerifySession(context);
                // Modifying counts as client activity, so the lifetime counter starts over.
                ResetLifetimeCount();

                m_maxLifetimeCount = maxLifetimeCount;

                // adjust the publish timer to take into account the new interval.
                if (publishingInterval != m_publishingInterval)
                {
                    // Swaps the old interval for the new one in the pending deadline. Example:
                    // deadline 500, old interval 100 and new interval 250 give 650.
                    m_publishTimerExpiry -= (long)m_publishingInterval;
                    m_publishingInterval = publishingInterval;
                    m_publishTimerExpiry += (long)m_publishingInterval;
                    // The keep-alive count restarts only when the interval actually changed.
                    ResetKeepaliveCount();
                }

                // update the keep alive settings.
                if (maxKeepAliveCount != m_maxKeepAliveCount)
                {
                    m_maxKeepAliveCount = maxKeepAliveCount;
                }

                // Takes effect at the next ConstructMessage call; messages already built keep
                // their size.
                m_maxNotificationsPerPublish = maxNotificationsPerPublish;
                m_priority = priority;

                lock (m_diagnostics)
                {
                    m_diagnostics.ModifyCount++;
                    m_diagnostics.PublishingInterval = m_publishingInterval;
                    m_diagnostics.MaxKeepAliveCount = m_maxKeepAliveCount;
                    m_diagnostics.MaxLifetimeCount = m_maxLifetimeCount;
                    m_diagnostics.Priority = m_priority;
                    m_diagnostics.MaxNotificationsPerPublish = m_maxNotificationsPerPublish;
                }

                // The new settings are traced with the subscription id.
                TraceState("MODIFIED LIFETIME=" + m_maxLifetimeCount + " KEEPALIVE=" + m_maxKeepAliveCount + " PUBLISH=" + m_publishingInterval);
            }
        }
        
        /// <summary>
        /// Sets the publishing mode for the subscription.
        /// </summary>
        public void SetPublishingMode(RequestContext context, bool publishingEnabled)
        {
            // Changes whether InnerPublish collects notifications. While disabled,
            // PublishTimerExpired signals only keep-alives and Publish returns empty messages.
            lock (m_lock)
            {
                VerifySession(context);
                ResetLifetimeCount();

                // Only a real change updates the diagnostics and the enable or disable counter.
                if (publishingEnabled != m_publishingEnabled)
                {
                    m_publishingEnabled = publishingEnabled;

                    lock (m_diagnostics)
                    {
                        m_diagnostics.PublishingEnabled = m_publishingEnabled;

                        if (m_publishingEnabled)
                        {
                            m_diagnostics.EnableCount++;
                        }
                        else
                        {
                            m_diagnostics.DisableCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes the triggering links for the item.
        /// </summary>
        public void SetTriggering(
            RequestContext context, 
            uint triggeringItemId,
            UInt32Collection linksToAdd,
            UInt32Collection linksToRemove,
            out StatusCodeCollection addResults,
            out StatusCodeCollection removeResults)
        {
            // Edits the list of items published with the triggering item. Removals run before
            // additions, results are parallel to the inputs, and an unknown triggering item throws
            // BadMonitoredItemIdInvalid.
            if (context == null) throw new ArgumentNullException("context");
            if (linksToAdd == null) throw new ArgumentNullException("linksToAdd");
            if (linksToRemove == null) throw new ArgumentNullException("linksToRemove");

            addResults = new StatusCodeCollection();
            removeResults = new StatusCodeCollection();

            lock (m_lock)
            {
                VerifySession(context);
                ResetLifetimeCount();

                // find triggering item.
                LinkedListNode<MonitoredItem> triggeringNode = null;

                // Looked up by server id in this subscription only.
                if (!m_monitoredItems.TryGetValue(triggeringItemId, out triggeringNode))
                {
                    throw new StatusException(StatusCodes.BadMonitoredItemIdInvalid);
                }

                // get the current list of triggered items.
                List<MonitoredItem> triggeredItems = triggeringNode.Value.TriggeredItems;

                // The list is created lazily and set back to null at the end when empty, so other
                // code can test for null.
                if (triggeredItems == null)
                {
                    triggeringNode.Value.TriggeredItems = triggeredItems = new List<MonitoredItem>();
                }

                // remove links.
                for (int ii = 0; ii < linksToRemove.Count; ii++)
                {
                    // Each result starts as Good and is overwritten on failure, keeping results at
                    // the same index as the request.
                    removeResults.Add(StatusCodes.Good);

                    bool found = false;

                    for (int jj = 0; jj < triggeredItems.Count; jj++)
                    {
                        if (triggeredItems[jj].Id == linksToRemove[ii])
                        {
                            found = true;
                            triggeredItems.RemoveAt(jj);
                            break;
                        }
                    }

                    // A removal is reported invalid if no link had that id or the id is no longer
                    // a monitored item, even when a link was removed.
                    if (!found || !m_monitoredItems.ContainsKey(linksToRemove[ii]))
                    {
                        removeResults[ii] = StatusCodes.BadMonitoredItemIdInvalid;
                    }
                }

                // add links.
                for (int ii = 0; ii < linksToAdd.Count; ii++)
                {
                    // Same index scheme as the removal results.
                    addResults.Add(StatusCodes.Good);

                    // find triggered item in monitored item collection.
                    LinkedListNode<MonitoredItem> triggeredNode = null;

                    // Only items of this subscription can be linked.
                    if (!m_monitoredItems.TryGetValue(linksToAdd[ii], out triggeredNode))
                    {
                        addResults[ii] = StatusCodes.BadMonitoredItemIdInvalid;
                        continue;
                    }

                    MonitoredItem item = triggeredNode.Value;

                    // A node without an item reports BadNotSupported.
                    if (item == null)
                    {
                        addResults[ii] = StatusCodes.BadNotSupported;
                        continue;
                    }

                    // check for duplicates.
                    bool found = false;

                    // A link that already exists is not added twice but still reports Good.
                    for (int jj = 0; jj < triggeredItems.Count; jj++)
                    {
                        if (triggeredItems[jj].Id == item.Id)
                        {
                            found = true;
                            break;
                        }
                    }

                    // add the link.
                    if (!found)
                    {
                        // Links are appended, so triggered items publish in the order they were
                        // added.
                        triggeredItems.Add(item);
                    }
                }

                // An empty list is dropped so InnerPublish and OnReadyToPublish skip the
                // triggered-item step.
                if (triggeredItems.Count == 0)
                {
                    triggeringNode.Value.TriggeredItems = null;
                }
            }
        }

        /// <summary>
        /// Enqueues the monitored item in the appropriate collection.
        /// </summary>
        public void OnReadyToPublish(object userData)
        {
            // Callback registered through CreationComplete with the item's linked-list node as
            // userData. It moves an idle item to the end of the ready list and calls SetTriggered
            // on each item it triggers.
            lock (m_lock)
            {
                // The node passed to CreationComplete comes back here as userData.
                LinkedListNode<MonitoredItem> current = userData as LinkedListNode<MonitoredItem>;

                // requeue the item.
                if (Object.ReferenceEquals(current.List, m_itemsToCheck))
                {
                    // Nodes already in the ready list or detached stay put, so repeated calls do
                    // not reorder the list.
                    current.List.Remove(current);
                    m_itemsToPublish.AddLast(current);
                }

                // trigger any linked items.
                if (current.Value.TriggeredItems != null)
                {
                    for (int ii = 0; ii < current.Value.TriggeredItems.Count; ii++)
                    {
                        // Triggered items are notified on every call, even when the triggering
                        // item was already in the ready list.
                        current.Value.TriggeredItems[ii].SetTriggered();
                    }
                }
            }
        }

        /// <summary>
        /// Find the monitored item in the subscription.
        /// </summary>
        public MonitoredItemHandle GetMonitoredItem(uint monitoredItemId)
        {
            // Returns null for an unknown id.
            lock (m_lock)
            {
                LinkedListNode<MonitoredItem> node = null;

                if (!m_monitoredItems.TryGetValue(monitoredItemId, out node))
                {
                    return null;
                }

                return node.Value.ItemHandle;
            }
        }

        /// <summary>
        /// Creates the queue for storing the notifications.
        /// </summary>
        public StatusCode CreateDataMonitoredItem(
            RequestContext context,
            TimestampsToReturn timestampsToReturn,
            NodeAttributeOperationHandle nodeHandle,
            uint monitoredItemId,
            MonitoredItemCreateRequest settings)
        {
            // Starts creating a data item. It normalizes the queue size and sampling interval,
            // registers the item under monitoredItemId in the idle list, then asks the node's IO
            // manager to begin monitoring. A bad status or exception undoes the registration;
            // otherwise CreateDataMonitoredItemComplete finishes creation.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.CreateDataMonitoredItem()");
                
            try
            {
                // validate session.
                lock (m_lock)
                {
                    // Only the session check runs under m_lock; the lock is released before the IO
                    // manager is called.
                    VerifySession(context);
                    ResetLifetimeCount();
                }

                // The normalized values are written back into the request, so the IO manager sees
                // them too.
                AdjustQueueSize(settings.RequestedParameters);

                // check the sampling interval.
                if (settings.RequestedParameters.SamplingInterval < 0)
                {
                    // A negative sampling interval is replaced by the publishing interval.
                    settings.RequestedParameters.SamplingInterval = m_publishingInterval;
                }

                // restrict to the publishing interval restriction.
                if (settings.RequestedParameters.SamplingInterval > m_limits.MaxPublishingInterval)
                {
                    // The sampling interval is capped at MaxPublishingInterval from the limits.
                    settings.RequestedParameters.SamplingInterval = m_limits.MaxPublishingInterval;
                }

                // create a monitored item.
                MonitoredItem monitoredItem = new MonitoredItem(
                    context, 
                    timestampsToReturn, 
                    settings.MonitoringMode, 
                    settings.RequestedParameters.ClientHandle,
                    settings.RequestedParameters.QueueSize,
                    settings.RequestedParameters.DiscardOldest);

                lock (m_lock)
                {
                    // Registered before the manager is called so CreateDataMonitoredItemComplete
                    // can find it by id.
                    m_monitoredItems[monitoredItemId] = m_itemsToCheck.AddLast(monitoredItem);
                }

                // begin start monitoring.
                try
                {
                    // The item's OnDataChanged is handed over as the callback for value changes.
                    StatusCode error = nodeHandle.IOManager.BeginStartDataMonitoring(
                        nodeHandle,
                        monitoredItemId,
                        settings,
                        new DataChangeEventHandler(monitoredItem.OnDataChanged));

                    // Failure removes the item from the dictionary and from its list and marks it
                    // deleted.
                    if (StatusCode.IsBad(error))
                    {
                        // remove the monitored item if an error occurs.
                        lock (m_lock)
                        {
                            LinkedListNode<MonitoredItem> node = m_monitoredItems[monitoredItemId];
                            m_monitoredItems.Remove(monitoredItemId);
                            node.List.Remove(node);
                            node.Value.Deleted = true;
                        }
                        
                    }

                    // A good status means creation is pending; the caller completes it with
                    // CreateDataMonitoredItemComplete.
                    return error;
                }
                catch (Exception e)
                {
                    // remove the monitored item.
                    lock (m_lock)
                    {
                        // Exceptions get the same cleanup before they are turned into a status
                        // code.
                        LinkedListNode<MonitoredItem> node = m_monitoredItems[monitoredItemId];
                        m_monitoredItems.Remove(monitoredItemId);
                        node.List.Remove(node);
                        node.Value.Deleted = true;
                    }
                    
                    return new StatusCode(e);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.CreateDataMonitoredItem()");
            }
        }

        /// <summary>
        /// Adjusts the queue size based on the subscription/server limits and the queue mode.
        /// </summary>
        private void AdjustQueueSize(MonitoringParameters parameters)
        {
            // Caps the requested queue size at MaxDataValueQueueSize and raises 0 to 1, writing
            // the result back into the parameters. Example: limit 1000 turns a request of 5000
            // into 1000 and a request of 0 into 1.
            uint queueSize = parameters.QueueSize;

            // restrict local queue size based on the subscription limit.
            if (m_limits.MaxDataValueQueueSize < queueSize)
            {
                queueSize = m_limits.MaxDataValueQueueSize;
            }

            // ensure the queue size is at least 1.
            if (queueSize == 0)
            {
                // A zero size would leave no room for any value.
                queueSize = 1;
            }

            // save as the actual queue size.
            parameters.QueueSize = queueSize;
        }
        
        /// <summary>
        /// Completes the creation of a new monitored item.
        /// </summary>
        public MonitoredItemCreateResult CreateDataMonitoredItemComplete(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            DataMonitoringResult result)
        {
            // Second half of creation, called with the manager's result. A bad result removes the
            // item and returns the status with the filter result; otherwise the diagnostics count
            // the item and CreationComplete wires OnReadyToPublish with its node. An unknown id
            // yields BadUnexpectedError.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.CreateDataMonitoredItemComplete()");
                
            try
            {
                LinkedListNode<MonitoredItem> current = null;

                lock (m_lock)
                {
                    // find the item.
                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return new MonitoredItemCreateResult()
                        {
                            StatusCode = StatusCodes.BadUnexpectedError
                        };
                    }

                    // The item leaves both the dictionary and its list and is marked deleted, the
                    // same cleanup as an immediate failure.
                    if (StatusCode.IsBad(result.StatusCode))
                    {
                        // update m_itemsToCheck.
                        current.List.Remove(current);
                        m_monitoredItems.Remove(itemHandle.MonitoredItemId);
                        current.Value.Deleted = true;
                        
                        return new MonitoredItemCreateResult()
                        {
                            StatusCode = result.StatusCode,
                            FilterResult = new ExtensionObject(result.FilterResult)
                        };
                    }
                }

                // update diagnostics.
                lock (m_diagnostics)
                {
                    // Items are counted only once creation succeeds.
                    m_diagnostics.MonitoredItemCount++;

                    // Disabled items are also counted separately; SetMonitoringModeComplete and
                    // DeleteMonitoredItemComplete keep that count in step.
                    if (current.Value.MonitoringMode == MonitoringMode.Disabled)
                    {
                        m_diagnostics.DisabledMonitoredItemCount++;
                    }
                }
                
                // finish creation.
                return current.Value.CreationComplete(
                    itemHandle,
                    OnReadyToPublish,
                    current,
                    result);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.CreateDataMonitoredItemComplete()");
            }
        }
        
        /// <summary>
        /// Modifies a monitored item.
        /// </summary>
        public StatusCode ModifyDataMonitoredItem(
            RequestContext context,
            TimestampsToReturn timestampsToReturn,
            MonitoredItemOperationHandle itemHandle,
            MonitoredItemModifyRequest settings)
        {
            // Validates the item id and normalizes the requested sampling interval and queue size
            // like creation, then hands the request to the IO manager. The item itself changes
            // only in ModifyDataMonitoredItemComplete.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.ModifyDataMonitoredItem()");
                
            try
            {
                // validate session.
                lock (m_lock)
                {
                    VerifySession(context);
                    ResetLifetimeCount();

                    // The id must still be registered in this subscription.
                    if (!m_monitoredItems.ContainsKey(itemHandle.MonitoredItemId))
                    {
                        return StatusCodes.BadMonitoredItemIdInvalid;
                    }
                }

                // check the sampling interval.
                if (settings.RequestedParameters.SamplingInterval < 0)
                {
                    // Same sampling rules as creation: negative means the publishing interval, and
                    // the value is capped at MaxPublishingInterval.
                    settings.RequestedParameters.SamplingInterval = m_publishingInterval;
                }

                // restrict to the publishing interval restriction.
                if (settings.RequestedParameters.SamplingInterval > m_limits.MaxPublishingInterval)
                {
                    settings.RequestedParameters.SamplingInterval = m_limits.MaxPublishingInterval;
                }

                // Queue size is normalized after the sampling interval, with the same bounds as
                // creation.
                AdjustQueueSize(settings.RequestedParameters);

                StatusCode error = StatusCodes.Good;

                // The manager's status is returned as is.
                error = itemHandle.IOManager.BeginModifyDataMonitoring(itemHandle, settings);

                return error;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.ModifyDataMonitoredItem()");
            }
        }
        
        /// <summary>
        /// Completes modification of a monitored item.
        /// </summary>
        public MonitoredItemModifyResult ModifyDataMonitoredItemComplete(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            TimestampsToReturn timestampsToReturn,
            DataMonitoringResult result)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.ModifyDataMonitoredItemComplete()");

            try
            {
                LinkedListNode<MonitoredItem> current = null;

                // The item is looked up under m_lock and the manager's result applied outside it;
                // an unknown id yields BadUnexpectedError.
                lock (m_lock)
                {
                    // find the item.
                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return new MonitoredItemModifyResult()
                        {
                            StatusCode = StatusCodes.BadUnexpectedError
                        };
                    }
                }

                // update the item (does not have to be atomic).
                return current.Value.ModificationComplete(timestampsToReturn, result);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.ModifyDataMonitoredItemComplete()");
            }
        }
        
        /// <summary>
        /// Modifies a monitored item.
        /// </summary>
        public StatusCode SetMonitoringMode(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            MonitoringMode monitoringMode)
        {
            // Applies the new mode to the item at once, stores the previous mode in
            // itemHandle.UserData and asks the data or event manager to change it. An immediate
            // bad status restores the previous mode; otherwise SetMonitoringModeComplete restores
            // or confirms it later.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.SetMonitoringMode()");
                
            try
            {
                LinkedListNode<MonitoredItem> current = null;

                // validate session.
                lock (m_lock)
                {
                    VerifySession(context);
                    ResetLifetimeCount();

                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return StatusCodes.BadMonitoredItemIdInvalid;
                    }
                }

                // The returned value is stored as the previous mode, which
                // SetMonitoringModeComplete reads back from the handle.
                itemHandle.UserData = current.Value.SetMonitoringMode(monitoringMode);

                StatusCode error;
                // Data and event items use different managers but pass the same parameters.
                if (itemHandle.ItemType == MonitoredItemType.Data)
                {
                    MonitoringParameters parameters = current.Value.GetMonitoringParameters();
                    error = itemHandle.IOManager.BeginSetDataMonitoringMode(itemHandle, monitoringMode, parameters);
                }
                else
                {
                    MonitoringParameters parameters = current.Value.GetMonitoringParameters();

                    error = itemHandle.EventManager.BeginSetEventMonitoringMode(itemHandle, monitoringMode, parameters);
                }

                // Read back from the handle so this method and the completion restore the same
                // value.
                MonitoringMode previousMonitoringMode = (MonitoringMode)itemHandle.UserData;

                // An immediate refusal undoes the local change.
                if (StatusCode.IsBad(error))
                {
                    current.Value.SetMonitoringMode(previousMonitoringMode);
                }

                return error;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.SetMonitoringMode()");
            }
        }
        
        /// <summary>
        /// Completes modification of a monitored item.
        /// </summary>
        public StatusCode SetMonitoringModeComplete(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            StatusCode result)
        {
            // Looks up the item, then either restores the saved mode on a bad result or adjusts
            // the disabled count on success.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.SetMonitoringModeComplete()");

            try
            {
                LinkedListNode<MonitoredItem> current = null;

                lock (m_lock)
                {
                    // find the item.
                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return StatusCodes.BadUnexpectedError;
                    }
                }

                // if error occurred then update to old value.
                MonitoringMode previousMonitoringMode = (MonitoringMode)itemHandle.UserData;

                // A late failure restores the mode saved in SetMonitoringMode.
                if (StatusCode.IsBad(result))
                {
                    current.Value.SetMonitoringMode(previousMonitoringMode);
                }
                else
                {
                    // update diagnostics.
                    lock (m_diagnostics)
                    {
                        // Adjusts the disabled count for the transition. Example: Reporting to
                        // Disabled adds one, Disabled to Reporting subtracts one, and Disabled to
                        // Disabled adds and subtracts, leaving it unchanged.
                        if (current.Value.MonitoringMode == MonitoringMode.Disabled)
                        {
                            m_diagnostics.DisabledMonitoredItemCount++;
                        }

                        if (previousMonitoringMode == MonitoringMode.Disabled)
                        {
                            m_diagnostics.DisabledMonitoredItemCount--;
                        }
                    }
                }

                return result;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.SetMonitoringModeComplete()");
            }
        }
        
        /// <summary>
        /// Deletes a monitored item.
        /// </summary>
        public StatusCode DeleteMonitoredItem(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle)
        {
            // Asks the item's manager to stop monitoring; the item stays registered until
            // DeleteMonitoredItemComplete. Unknown ids return BadMonitoredItemIdInvalid.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.DeleteMonitoredItem()");

            try
            {
                // validate session.
                lock (m_lock)
                {
                    VerifySession(context);
                    ResetLifetimeCount();
                    
                    if (!m_monitoredItems.ContainsKey(itemHandle.MonitoredItemId))
                    {
                        return StatusCodes.BadMonitoredItemIdInvalid;
                    }
                }

                StatusCode error;
                // A non-null EventManager marks an event item.
                if (itemHandle.EventManager == null)
                {
                    error = itemHandle.IOManager.BeginStopDataMonitoring(itemHandle);
                }
                else
                {
                    error = itemHandle.EventManager.BeginStopEventMonitoring(itemHandle);
                }

                return error;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.DeleteMonitoredItem()");
            }
        }
        
        /// <summary>
        /// Finishes deleting an item: it unlinks the node, removes it from the dictionary, marks it
        /// deleted and decrements the counts, returning Good without consulting the manager's
        /// result. An unknown id yields BadUnexpectedError.
        /// </summary>
        public StatusCode DeleteMonitoredItemComplete(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            StatusCode result)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.DeleteMonitoredItemComplete()");
                
            try
            {
                LinkedListNode<MonitoredItem> current = null;

                lock (m_lock)
                {
                    // find the item.
                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return StatusCodes.BadUnexpectedError;
                    }

                    // remove item from collections.
                    if (current.List != null)
                    {
                        // The node may already be detached, so List is checked before removal.
                        current.List.Remove(current);
                    }

                    m_monitoredItems.Remove(itemHandle.MonitoredItemId);

                    // Marking it deleted tells any holder of the item, such as a triggering list,
                    // that it is gone.
                    current.Value.Deleted = true;
                }
                
                // update diagnostics.
                lock (m_diagnostics)
                {
                    // Uses the item's mode at deletion time to decide whether the disabled count
                    // also drops.
                    m_diagnostics.MonitoredItemCount--;

                    if (current.Value.MonitoringMode == MonitoringMode.Disabled)
                    {
                        m_diagnostics.DisabledMonitoredItemCount--;
                    }
                }

                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.DeleteMonitoredItemComplete()");
            }
        }
        
        /// <summary>
        /// Creates a new monitored item.
        /// </summary>
        public StatusCode CreateEventMonitoredItem(
            RequestContext context,
            NotifierOperationHandle notifierHandle,
            uint monitoredItemId,
            MonitoredItemCreateRequest settings)
        {
            // Starts creating an event item like a data item, with three differences: the item
            // uses TimestampsToReturn.Neither, its queue size is bounded from the event limits,
            // and the notifier's event manager begins monitoring with the item's OnEvent as
            // callback.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.CreateEventMonitoredItem()");
                
            try
            {
                // validate session.
                lock (m_lock)
                {
                    VerifySession(context);
                    ResetLifetimeCount();
                }

                // adjust the queue size.
                uint queueSize = settings.RequestedParameters.QueueSize;

                // restrict local queue size based on the subscription limit.
                if (m_limits.MaxDataValueQueueSize < queueSize)
                {
                    queueSize = m_limits.MaxEventQueueSize;
                }
    
                // ensure the queue size is at least the minimum.
                if (m_limits.MinEventQueueSize > queueSize)
                {
                    // The queue size is raised to MinEventQueueSize when below it.
                    queueSize = m_limits.MinEventQueueSize;
                }

                // create a monitored item.
                MonitoredItem monitoredItem = new MonitoredItem(
                    context, 
                    TimestampsToReturn.Neither, 
                    settings.MonitoringMode, 
                    settings.RequestedParameters.ClientHandle,
                    queueSize,
                    settings.RequestedParameters.DiscardOldest);

                try
                {
                    lock (m_lock)
                    {
                        // Registration is inside the try, so an exception from the manager reaches
                        // the cleanup in the catch.
                        m_monitoredItems[monitoredItemId] = m_itemsToCheck.AddLast(monitoredItem);
                    }

                    // begin start monitoring.
                    StatusCode error = notifierHandle.EventManager.BeginStartEventMonitoring(
                        notifierHandle,
                        settings,
                        monitoredItemId,
                        new EventNotificationEventHandler(monitoredItem.OnEvent));

                    // A bad status removes the registration and marks the item deleted.
                    if (StatusCode.IsBad(error))
                    {
                        // remove the monitored item if an error occurs.
                        lock (m_lock)
                        {
                            LinkedListNode<MonitoredItem> node = m_monitoredItems[monitoredItemId];
                            m_monitoredItems.Remove(monitoredItemId);
                            node.List.Remove(node);
                            node.Value.Deleted = true;
                        }
                    }

                    return error;
                }
                catch (Exception e)
                {
                    // remove the monitored item.
                    lock (m_lock)
                    {
                        LinkedListNode<MonitoredItem> node = m_monitoredItems[monitoredItemId];
                        m_monitoredItems.Remove(monitoredItemId);
                        node.List.Remove(node);
                        node.Value.Deleted = true;
                    }
                    
                    return new StatusCode(e);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.CreateEventMonitoredItem()");
            }
        }

        /// <summary>
        /// Completes the creation of a new monitored item.
        /// </summary>
        public MonitoredItemCreateResult CreateEventMonitoredItemComplete(
            RequestContext context,
            MonitoredItemHandle itemHandle,
            EventMonitoringResult result)
        {
            // Same as CreateDataMonitoredItemComplete, for event items and an
            // EventMonitoringResult.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.CreateEventMonitoredItemComplete()");
                
            try
            {
                LinkedListNode<MonitoredItem> current = null;

                lock (m_lock)
                {
                    // find the item.
                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return new MonitoredItemCreateResult()
                        {
                            StatusCode = StatusCodes.BadUnexpectedError
                        };
                    }

                    // A bad result undoes the registration and returns the manager's status and
                    // filter result.
                    if (StatusCode.IsBad(result.StatusCode))
                    {
                        // update m_itemsToCheck.
                        m_monitoredItems.Remove(itemHandle.MonitoredItemId);
                        current.List.Remove(current);
                        current.Value.Deleted = true;

                        return new MonitoredItemCreateResult()
                        {
                            StatusCode = result.StatusCode,
                            FilterResult = new ExtensionObject(result.FilterResult)
                        };
                    }
                }

                // update diagnostics.
                lock (m_diagnostics)
                {
                    // Counted only after the manager reported success.
                    m_diagnostics.MonitoredItemCount++;

                    if (current.Value.MonitoringMode == MonitoringMode.Disabled)
                    {
                        m_diagnostics.DisabledMonitoredItemCount++;
                    }
                }
                
                // finish creation.
                return current.Value.CreationComplete(
                    itemHandle,
                    OnReadyToPublish,
                    current,
                    result);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.CreateEventMonitoredItemComplete()");
            }
        }
        
        /// <summary>
        /// Modifies a monitored item.
        /// </summary>
        public StatusCode ModifyEventMonitoredItem(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            MonitoredItemModifyRequest settings)
        {
            // Validates the item, bounds the queue size with the event limits, writes it into the
            // request and passes the request to the event manager;
            // ModifyEventMonitoredItemComplete applies the result.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.ModifyEventMonitoredItem()");
                
            try
            {
                // validate session.
                lock (m_lock)
                {
                    VerifySession(context);
                    ResetLifetimeCount();

                    if (!m_monitoredItems.ContainsKey(itemHandle.MonitoredItemId))
                    {
                        return StatusCodes.BadMonitoredItemIdInvalid;
                    }
                }

                // send the request to the IO manager.
                StatusCode error = StatusCodes.Good;
                
                uint queueSize = settings.RequestedParameters.QueueSize;

                // restrict local queue size based on the subscription limit.
                if (m_limits.MaxDataValueQueueSize < queueSize)
                {
                    queueSize = m_limits.MaxEventQueueSize;
                }

                // ensure the queue size is at least the minimum.
                if (m_limits.MinEventQueueSize > queueSize)
                {
                    queueSize = m_limits.MinEventQueueSize;
                }

                // Written back so the event manager sees the bounded value.
                settings.RequestedParameters.QueueSize = queueSize;
             
                error = itemHandle.EventManager.BeginModifyEventMonitoring(itemHandle, settings);

                return error;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.ModifyEventMonitoredItem()");
            }
        }
        
        /// <summary>
        /// Completes modification of a monitored item.
        /// </summary>
        public MonitoredItemModifyResult ModifyEventMonitoredItemComplete(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            EventMonitoringResult result)
        {
            // Looks up the item under m_lock and applies the manager's result outside it; an
            // unknown id yields BadUnexpectedError.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Subscription.ModifyEventMonitoredItemComplete()");

            try
            {
                LinkedListNode<MonitoredItem> current = null;

                lock (m_lock)
                {
                    // find the item.
                    if (!m_monitoredItems.TryGetValue(itemHandle.MonitoredItemId, out current))
                    {
                        return new MonitoredItemModifyResult()
                        {
                            StatusCode = StatusCodes.BadUnexpectedError
                        };
                    }
                }

                // update the item (does not have to be atomic).
                return current.Value.ModificationComplete(result);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Subscription.ModifyEventMonitoredItemComplete()");
            }
        }
        #endregion

        #region Condition Refresh and Condition Refresh2 Methods.
        /// <summary>
        /// Validates condition refresh.
        /// </summary>
        public void ValidateConditionRefresh(RequestContext context)
        {
            // make sure nobody else is doing a condition refresh.
            lock (m_lock)
            {
                // The calling session must own the subscription before the refresh flag is
                // checked.
                VerifySession(context);

                // Rejects a refresh while ConditionRefresh or ConditionRefresh2 is running for
                // this subscription.
                if (m_refreshInProgress)
                {
                    throw new StatusException(StatusCodes.BadRefreshInProgress);
                }
            }
        }

        /// <summary>
        /// Validates condition refresh2.
        /// </summary>
        public void ValidateConditionRefresh2(RequestContext context, uint monitoredItemId)
        {
            // make sure nobody else is doing a condition refresh.
            lock (m_lock)
            {
                // The nested lock on m_lock does not block, because C# locks are reentrant for the
                // same thread.
                ValidateConditionRefresh(context);

                LinkedListNode<MonitoredItem> current = null;

                // find the item.
                if (!m_monitoredItems.TryGetValue(monitoredItemId, out current))
                {
                    throw new StatusException(StatusCodes.BadMonitoredItemIdInvalid);
                }

                // Refresh2 applies only to event items.
                if (!current.Value.IsEventItem)
                {
                    throw new StatusException(StatusCodes.BadMonitoredItemIdInvalid);
                }
            } 
        }

        /// <summary>
        /// Server Facet: Condition Refresh
        /// Clients can use the ConditionRefresh Method to request a Server to resend the retained Events for all Conditions which it monitors within its Subscription.
        /// This Service supports the generation of the RefreshStartEventType Event and the RefreshEndEventType Event which are sent before and after all of
        /// the ConditionEventTypes have been resent. This lets a Client know when a given refresh cycle is beginning and ending.
        /// </summary>
        public void ConditionRefresh(RequestContext context)
        {
            // Resends retained condition events to every event item, framed by a
            // RefreshStartEventType and a RefreshEndEventType event. The start event is queued to
            // each event item under m_lock, the node manager's ConditionRefresh is then called per
            // item outside the lock with the item's OnEvent as callback, and finally the end event
            // is queued and each item marked ready.
            List<LinkedListNode<MonitoredItem>> monitoredItems = new List<LinkedListNode<MonitoredItem>>();

            // create a refresh start event.
            GenericEvent refreshStart = new GenericEvent(m_server.FilterManager);

            LocalizedText message = new LocalizedText(
                "RefreshStartEvent",
                "en-US",
                "Condition refresh started for subscription {0}.",
                new object[] { m_id });

            refreshStart.Initialize(
                null,
                ObjectTypeIds.RefreshStartEventType,
                ObjectIds.Server,
                String.Format("Subscription/{0}", m_id),
                EventSeverity.Low,
                message);

            // The start event is queued to all event items before any condition is resent.
            lock (m_lock)
            {
                foreach (LinkedListNode<MonitoredItem> current in m_monitoredItems.Values)
                {
                    MonitoredItem monitoredItem = current.Value;

                    // Data items are skipped.
                    if (!monitoredItem.IsEventItem)
                    {
                        continue;
                    }            
        
                    // queue the refresh start
                    monitoredItem.QueueEvent(m_server.DefaultRequestContext, refreshStart, true);

                    // save for refresh later
                    monitoredItems.Add(current);
                }

                // nothing to do.
                if (monitoredItems.Count == 0)
                {
                    // With no event items, neither start nor end events are queued.
                    return;
                }
            }

            try
            {
                // The flag is cleared in finally, so an exception from a node manager does not
                // block later refreshes.
                m_refreshInProgress = true;

                // notify all conditions.
                foreach (LinkedListNode<MonitoredItem> current in monitoredItems)
                {
                    // Called outside m_lock, so the callback into OnEvent runs without this lock
                    // held.
                    m_server.RootNodeManager.ConditionRefresh(
                        context,
                        current.Value.ItemHandle.NodeId,
                        current.Value.ItemHandle,
                        current.Value.OnEvent);
                }
            }
            finally
            {
                m_refreshInProgress = false;
            }

            // The same variable is reused for the end event.
            refreshStart = new GenericEvent(m_server.FilterManager);

            message = new LocalizedText(
                "RefreshEndEvent",
                "en-US",
                "Condition refresh completed for subscription {0}.",
                new object[] { m_id });

            refreshStart.Initialize(
                null,
                ObjectTypeIds.RefreshEndEventType,
                ObjectIds.Server,
                String.Format("Subscription/{0}", m_id),
                EventSeverity.Low,
                message);

            // queue the refresh end
            foreach (LinkedListNode<MonitoredItem> current in monitoredItems)
            {
                // The end event follows the resent conditions in each item's queue.
                current.Value.QueueEvent(m_server.DefaultRequestContext, refreshStart, true);
                // Moves each item to the ready list so the queued events are published.
                OnReadyToPublish(current);
            }
        }

        /// <summary>
        /// Server Facet: Refresh2
        /// Clients can use the ConditionRefresh2 Method to request a Server to resend the retained Events for one Condition which it monitors within its Subscription.
        /// This Service supports the generation of the RefreshStartEventType Event and the RefreshEndEventType Event which are sent before and after the ConditionEventType
        /// has been resent. This lets a Client know when a given refresh cycle is beginning and ending.
        /// </summary>
        public void ConditionRefresh2(RequestContext context, uint monitoredItemId)
        {
            // Same as ConditionRefresh for the single item whose Id equals monitoredItemId, found
            // by scanning the values rather than by key. It returns quietly when no item matches.
            LinkedListNode<MonitoredItem> monitoredNode = null;
            MonitoredItem monitoredItem = null; 

            // create a refresh start event.
            GenericEvent refreshStart = new GenericEvent(m_server.FilterManager);

            LocalizedText message = new LocalizedText(
                "RefreshStartEvent",
                "en-US",
                "Condition refresh started for subscription {0} and MonitoredItem {1}.",
                new object[] { m_id, monitoredItemId });

            refreshStart.Initialize(
                null,
                ObjectTypeIds.RefreshStartEventType,
                ObjectIds.Server,
                String.Format("Subscription/{0}", m_id),
                EventSeverity.Low,
                message);

            lock (m_lock)
            {
                foreach (LinkedListNode<MonitoredItem> current in m_monitoredItems.Values)
                {
                    MonitoredItem item = current.Value;

                    // Matches on the item's own Id, not on the dictionary key.
                    if (item.Id != monitoredItemId)
                    {
                        continue;
                    }

                    // queue the refresh start
                    item.QueueEvent(m_server.DefaultRequestContext, refreshStart, true);
                    monitoredItem = item;
                    monitoredNode = current;

                    break;
                }

                // nothing to do.
                if (monitoredItem == null)
                {
                    // No start event was queued anywhere when no item matched.
                    return;
                }
            }
            
            // notify the condition.
            try
            {
                // Same refresh flag as ConditionRefresh, cleared in finally.
                m_refreshInProgress = true;

                m_server.RootNodeManager.ConditionRefresh(
                    context,
                    monitoredItem.ItemHandle.NodeId,
                    monitoredItem.ItemHandle,
                    new EventNotificationEventHandler(monitoredItem.OnEvent));
            }
            finally
            {
                m_refreshInProgress = false;
            }

            refreshStart = new GenericEvent(m_server.FilterManager);

            message = new LocalizedText(
                "RefreshEndEvent",
                "en-US",
                "Condition refresh completed for subscription {0} and MonitoredItem {1}.",
                new object[] { m_id, monitoredItemId });
                                
            refreshStart.Initialize(
                null,
                ObjectTypeIds.RefreshEndEventType,
                ObjectIds.Server,
                String.Format("Subscription/{0}", m_id),
                EventSeverity.Low,
                message);

            // queue the refresh end
            monitoredItem.QueueEvent(m_server.DefaultRequestContext, refreshStart, true);

            // Moves the item to the ready list so the start, condition and end events are
            // published.
            OnReadyToPublish(monitoredNode);
        }
        #endregion


        /// <summary>
        /// Gets the current monitored items in the subscription.
        /// </summary>
        public void GetMonitoredItems(out uint[] serverHandles, out uint[] clientHandles)
        {
            // Fills two arrays of equal length in dictionary enumeration order, so index i pairs a
            // server id with that item's client handle.
            lock (m_lock)
            {
                serverHandles = new uint[m_monitoredItems.Count];
                clientHandles = new uint[m_monitoredItems.Count];

                int ii = 0;
                
                foreach (KeyValuePair<uint, LinkedListNode<MonitoredItem>> current in m_monitoredItems) 
                {
                    // The dictionary key is the server handle.
                    serverHandles[ii] = current.Key;
                    clientHandles[ii] = current.Value.Value.ClientHandle;
                    ii++;
                }
            }
        }

        /// <summary>
        /// Verifies that the session is valid.
        /// </summary>
        private void VerifySession(RequestContext context)
        {
            // Expiry is checked first, so an expired subscription reports BadSubscriptionIdInvalid
            // to any caller. Callers hold m_lock.
            if (m_expired)
            {
                throw new StatusException(StatusCodes.BadSubscriptionIdInvalid);
            }

            // A different session gets the same code, with a message saying the session no longer
            // owns the subscription.
            if (context.Session != m_session)
            {
                throw new StatusException(StatusCodes.BadSubscriptionIdInvalid, "Session no longer owns the subscription.");
            }
        }

        /// <summary>
        /// Traces any subscription state.
        /// </summary>
        internal void TraceState(string context)
        {
            // Prefixes the text with the subscription id before tracing it at info level.
            TraceBase<TraceServerModuleInfo>.Info("SUBSCRIPTION #{0} " + context, m_id);
        }
    }
}
