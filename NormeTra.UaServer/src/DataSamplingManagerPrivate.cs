/*
 * Computes each group's polling schedule and runs the loop that reads due groups through their I/O
 * manager. UpdateGroupSampleTime sets a group's interval and next due time. DoPoll picks due
 * groups every 100 ms under the lock, and ReadGroup opens a read transaction, begins one read per
 * enabled item and advances the schedule. Results reach ReportItem directly on failure, or through
 * OnReadCompleteEventHandler, which recovers the item from the operation handle's user data.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public partial class DataSamplingManager : IDisposable
    {
        #region Private Methods

        /// <summary>
        /// The group interval is the smallest interval among items that are not Disabled, raised to
        /// the minimum and truncated by the uint cast. Example: items at 250, 80 and a disabled 50
        /// give 80, raised to 100, so NextSample = LastSample + 100; a lone item at 150.7 gives
        /// 150. When every item is disabled or the list is empty, NextSample becomes
        /// Int64.MaxValue, which DoPoll never treats as due.
        /// </summary>
        private void UpdateGroupSampleTime(MonitoringGroup group)
        {
            double samplingInterval = Double.MaxValue;

            for (int ii = 0; ii < group.Items.Count; ii++)
            {
                if (group.Items[ii].MonitoringMode != MonitoringMode.Disabled)
                {
                    double itemInterval = group.Items[ii].SamplingInterval;

                    if (itemInterval < samplingInterval)
                    {
                        samplingInterval = itemInterval;
                    }
                }
            }

            if (samplingInterval == Double.MaxValue)
            {
                group.NextSample = Int64.MaxValue;
                return;
            }

            if (samplingInterval < m_minimumSamplingInterval)
            {
                samplingInterval = m_minimumSamplingInterval;
            }

            group.SamplingInterval = (uint)samplingInterval;
            group.NextSample = group.LastSample + group.SamplingInterval;
        }

        /// <summary>
        /// Takes the lock itself. It starts a background thread when at least one group exists, and
        /// interrupts and forgets the thread when none do. The background flag keeps the thread
        /// from holding the process open.
        /// </summary>
        private void CheckPollingThreadState()
        {
            lock (m_lock)
            {
                if (m_groups.Count > 0)
                {
                    if (m_pollingThread == null)
                    {
                        m_pollingThread = new Thread(DoPoll);
                        m_pollingThread.IsBackground = true;
                        m_pollingThread.Start();
                    }
                }
                else
                {
                    if (m_pollingThread != null)
                    {
                        m_pollingThread.Interrupt();
                        m_pollingThread = null;
                    }
                }
            }
        }

        /// <summary>
        /// Wakes every 100 ms, collects the due groups under the lock, then reads them outside it
        /// so public calls are not blocked during I/O. A group is due once the tick count passes
        /// its NextSample. An error from one group is logged and the loop goes on. An interrupt,
        /// whether raised in Sleep or rethrown from a read, ends the thread; any other escaping
        /// error also ends it after being logged.
        /// </summary>
        private void DoPoll()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(100);

                    Stack<MonitoringGroup> groupsToPoll = new Stack<MonitoringGroup>();

                    lock (m_lock)
                    {
                        foreach (MonitoringGroup group in m_groups.Values)
                        {
                            if (group.NextSample < Utils.GetTickCount())
                            {
                                groupsToPoll.Push(group);
                            }
                        }
                    }

                    while (groupsToPoll.Count > 0)
                    {
                        try
                        {
                            ReadGroup(groupsToPoll.Pop());
                        }
                        catch (ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            TraceServerInternalModuleInfo.Error(e, "Unexpected reading group."); 
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                return;
            }
            catch (Exception e)
            {
                TraceServerInternalModuleInfo.Error(e, "Unexpected error in polling thread.");
            }
        }

        private void ReadGroup(MonitoringGroup group)
        {
            // Built from the group key, so every read in the group runs with the same locales and
            // user identity.
            RequestContext context = new RequestContext(m_server, group.Id.PreferredLocales, group.Id.UserIdentity, ServiceType.Read);

            Stack<MonitoringGroupItem> itemsToRead;
            UInt32 numberOfItems = 0;

            lock (m_lock)
            {
                itemsToRead = new Stack<MonitoringGroupItem>();

                foreach (MonitoringGroupItem item in group.Items)
                {
                    if (item.MonitoringMode != MonitoringMode.Disabled)
                    {
                        itemsToRead.Push(item);
                    }
                }

                // Counts all items, disabled ones included, as the item count passed to the
                // transaction.
                numberOfItems = (UInt32)group.Items.Count;
            }

            // nothing to do.
            if (itemsToRead.Count == 0)
            {
                return;
            }

            TransactionHandle transaction = null;

            // The group is passed as the transaction's state, while each read's item travels
            // separately in the operation handle's UserData.
            StatusCode error = group.Id.IOManager.BeginDataTransaction(context, numberOfItems, 0, TimestampsToReturn.Both, TransactionType.Read, (ReadCompleteEventHandler)OnReadCompleteEventHandler, group, out transaction);

            // If the transaction cannot start, each enabled item receives a DataValue carrying
            // that status. The schedule is left unchanged, so the group is retried on the next
            // pass.
            if (StatusCode.IsBad(error))
            {
                while (itemsToRead.Count > 0)
                {
                    ReportItem(itemsToRead.Pop(), new DataValue(error));
                }

                return;
            }

            while (itemsToRead.Count > 0)
            {
                MonitoringGroupItem item = itemsToRead.Pop();
                
                NodeAttributeOperationHandle operationHandle = new NodeAttributeOperationHandle(item.ItemHandle.NodeHandle);
        
                operationHandle.Transaction = transaction;
                // OnReadCompleteEventHandler casts this back to the item when the read completes.
                operationHandle.UserData = item; 

                error = group.Id.IOManager.BeginRead(
                    operationHandle,
                    item.NodeToRead);
        
                // The first failing BeginRead reports that item and returns. The transaction is
                // finished with the reads already begun, but the group schedule is not advanced,
                // so the group stays due on the next pass.
                if (StatusCode.IsBad(error))
                {
                    ReportItem(item, new DataValue(error));
                    group.Id.IOManager.FinishDataTransaction(transaction);
                    return;
                }
            }

            group.Id.IOManager.FinishDataTransaction(transaction);

            // Advances by one interval from the previous due time, not from now: NextSample 1000
            // with interval 100 gives LastSample 1000 and NextSample 1100. If polling fell behind,
            // the group stays due and is read again on later passes until it catches up.
            lock (m_lock)
            {
                long nextSample = group.NextSample;
                group.NextSample = nextSample + group.SamplingInterval;
                group.LastSample = nextSample;
            }
        }

        /// <summary>
        /// Records the source timestamp, then invokes the item's callback with the server's default
        /// request context. Any exception is logged, so one item cannot stop the others from being
        /// reported.
        /// </summary>
        private void ReportItem(MonitoringGroupItem item, DataValue dataValue)
        {
            try
            {
                item.LastSourceTimestamp = dataValue.SourceTimestamp;

                item.Callback(
                    m_server.DefaultRequestContext,
                    item.ItemHandle,
                    dataValue,
                    false);
            }
            catch (Exception e)
            {
                TraceServerInternalModuleInfo.Error(e, "Unexpected error in on ReportItem.");
            }
        }

        // The callback function for complete Read calls
        private void OnReadCompleteEventHandler(
            NodeAttributeOperationHandle nodeHandle,
            object userData,
            DataValue dataValue,
            bool doNotBlockThread)
        {
            // The item is taken from the operation handle's UserData; the userData argument is not
            // used.
            ReportItem((MonitoringGroupItem)nodeHandle.UserData, dataValue);
        }
        #endregion
    }
}
