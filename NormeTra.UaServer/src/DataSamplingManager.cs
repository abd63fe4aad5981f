/*
 * Samples monitored item values by polling. Items are grouped when they share an I/O manager, the
 * caller's preferred locales and the user identity, and one background thread reads each due group
 * in a single data transaction. The results go to each item's callback. The group dictionary and
 * the item-by-id dictionary are shared between the public calls and the polling thread, and one
 * lock object guards them. The thread starts when the first group appears and is interrupted when
 * the last group goes or on dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public partial class DataSamplingManager : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Used to build the request context for each group read and to supply the default context
        /// passed to item callbacks.
        /// </summary>
        private ServerManager m_server;
        /// <summary>
        /// Lower bound for a group's interval. The constructor sets it to 100, so a request of 20
        /// gives a group interval of 100.
        /// </summary>
        private double m_minimumSamplingInterval;
        /// <summary>
        /// Keyed by value equality of MonitoringGroupId, so requests with the same user, locales
        /// and I/O manager land in one group.
        /// </summary>
        private Dictionary<MonitoringGroupId, MonitoringGroup> m_groups;
        /// <summary>
        /// Index from monitored item id to its group entry, so modify, mode change and stop can
        /// find an item without scanning every group.
        /// </summary>
        private Dictionary<uint, MonitoringGroupItem> m_items;
        /// <summary>
        /// Null while no polling thread runs; CheckPollingThreadState creates it on demand.
        /// </summary>
        private Thread m_pollingThread;
        /// <summary>
        /// Guards both dictionaries, the group item lists and the schedule fields. The polling
        /// thread holds it only briefly and does its reads outside it.
        /// </summary>
        private object m_lock = new object();

        #endregion

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Interrupt wakes the thread from its Sleep, or fires at its next Sleep, and DoPoll
        /// catches the ThreadInterruptedException and returns. Clearing the field lets a later
        /// CheckPollingThreadState start a fresh thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Thread thread = m_pollingThread;

                if (thread != null)
                {
                    thread.Interrupt();
                    m_pollingThread = null;
                }
            }
        }

        #endregion

        #region Private Class

        /// <summary>
        /// Per-item state: it copies the requested mode and sampling interval and prepares the read
        /// descriptor used at every sample. The attribute id comes from the node handle; the index
        /// range and data encoding come from the item to monitor.
        /// </summary>
        private class MonitoringGroupItem
        {
            public MonitoringGroupItem(
                MonitoringGroup group,
                MonitoredItemHandle handle, 
                DataChangeEventHandler callback,
                MonitoredItemCreateRequest request)
            {
                Group = group;
                ItemHandle = handle;
                MonitoringMode = request.MonitoringMode;
                SamplingInterval = request.RequestedParameters.SamplingInterval;
                Callback = callback;

                NodeToRead = new ReadValueId();
                NodeToRead.AttributeId = handle.NodeHandle.AttributeId;
                NodeToRead.IndexRange = request.ItemToMonitor.IndexRange;
                NodeToRead.DataEncoding = request.ItemToMonitor.DataEncoding;
            }

            /// <summary>
            /// Only the sampling interval is taken from a modify request, so the caller must
            /// recompute the group schedule afterwards.
            /// </summary>
            public void Modify(MonitoredItemModifyRequest request)
            {
                SamplingInterval = request.RequestedParameters.SamplingInterval;
            }

            public UInt32 MonitoredItemId
            {
                get { return ItemHandle.MonitoredItemId; }
            }

            public MonitoredItemHandle ItemHandle { get; private set; }

            /// <summary>
            /// Settable so SetMonitoringMode can change it. Disabled items are skipped both when
            /// the group interval is computed and when the group is read.
            /// </summary>
            public MonitoringMode MonitoringMode { get; set; }

            public double SamplingInterval { get; private set; }

            public DataChangeEventHandler Callback { get; private set; }

            public ReadValueId NodeToRead { get; private set; }

            public MonitoringGroup Group { get; set; }

            /// <summary>
            /// ReportItem writes this with the source timestamp of each reported value, error
            /// values included.
            /// </summary>
            public DateTime LastSourceTimestamp { get; set; }
        }


        /// <summary>
        /// Items read together on one schedule. LastSample starts at the tick count at creation,
        /// and UpdateGroupSampleTime derives NextSample from it. A NextSample of Int64.MaxValue
        /// means nothing in the group is sampled.
        /// </summary>
        private class MonitoringGroup
        {
            public MonitoringGroup(MonitoringGroupId groupId)
            {
                Id = groupId;

                Items = new List<MonitoringGroupItem>();

                LastSample = Utils.GetTickCount();
            }

            public MonitoringGroupId Id { get; private set; }

            public UInt32 SamplingInterval { get; set; }

            public long LastSample { get; set; }

            public long NextSample { get; set; }

            public List<MonitoringGroupItem> Items { get; private set; }

            /// <summary>
            /// Matches by monitored item id rather than by reference and removes only the first
            /// match; an absent item leaves the list unchanged.
            /// </summary>
            public void Remove(MonitoringGroupItem item)
            {
                for (int ii = 0; ii < Items.Count; ii++)
                {
                    if (Items[ii].MonitoredItemId == item.MonitoredItemId)
                    {
                        Items.RemoveAt(ii);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Grouping key: items share a group only when the I/O manager, the preferred locales and
        /// the user identity all match.
        /// </summary>
        private class MonitoringGroupId
        {
            public MonitoringGroupId(RequestContext context, IIOManager manager)
            {
                PreferredLocales = context.PreferredLocales;
                UserIdentity = context.UserIdentity;
                IOManager = manager;
            }

            public String[] PreferredLocales { get; private set; }

            public UserIdentity UserIdentity { get; private set; }

            public IIOManager IOManager { get; private set; }

            /// <summary>
            /// The I/O manager is compared by reference. Locales match when both are null, or when
            /// both hold the same strings in the same order, so [en, de] and [de, en] differ. User
            /// identities match when both are null or when this identity's Equals accepts the
            /// other.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == this)
                {
                    return true;
                }

                if (obj == null)
                {
                    return false;
                }

                MonitoringGroupId id = obj as MonitoringGroupId;

                if (id == null)
                {
                    return false;
                }

                if (!Object.ReferenceEquals(id.IOManager, this.IOManager))
                {
                    return false;
                }

                if (id.PreferredLocales == null || this.PreferredLocales == null)
                {
                    if (id.PreferredLocales != this.PreferredLocales)
                    {
                        return false;
                    }
                }

                if (id.PreferredLocales != null && this.PreferredLocales != null)
                {
                    if (id.PreferredLocales.Length != this.PreferredLocales.Length)
                    {
                        return false;
                    }

                    for (int ii = 0; ii < id.PreferredLocales.Length; ii++)
                    {
                        if (id.PreferredLocales[ii] != this.PreferredLocales[ii])
                        {
                            return false;
                        }
                    }
                }

                if ((id.UserIdentity == null || this.UserIdentity == null))
                {
                    if (!Object.ReferenceEquals(id.UserIdentity, this.UserIdentity))
                    {
                        return false;
                    }
                }

                if (id.UserIdentity != null && !id.UserIdentity.Equals(this.UserIdentity))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Sums the member hashes, and null members add nothing. Because addition ignores
            /// order, [en, de] and [de, en] share a hash even though Equals separates them. That
            /// only causes a collision, not a false match.
            /// </summary>
            public override int GetHashCode()
            {
                int hashCode = 0;

                if (IOManager != null)
                {
                    hashCode += IOManager.GetHashCode();
                }

                if (this.UserIdentity != null)
                {
                    hashCode += this.UserIdentity.GetHashCode();
                }

                if (PreferredLocales != null)
                {
                    for (int ii = 0; ii < PreferredLocales.Length; ii++)
                    {
                        if (PreferredLocales[ii] != null)
                        {
                            hashCode += PreferredLocales[ii].GetHashCode();
                        }
                    }
                }

                return hashCode;
            }
        }
        #endregion
    }
}
