/*
 * Holds the server's subscriptions in a table keyed by id, a set of ids that have something to
 * send, and one queue per session of waiting Publish requests and status messages, all guarded by
 * one lock. Service calls add, change and remove table entries, while Publish applies the
 * acknowledgements it carries and then either takes a response at once or parks the request in its
 * session's queue. A timer started by Startup ticks each subscription, marks the ready ones and
 * expires those whose lifetime ran out. It then fails waiting requests past their deadline and
 * answers the rest in arrival order. Work found under the lock is copied to local lists, and calls
 * to ServerManager.EndPublish and subscription deletion are made after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NormeTra.UaBase;
using NormeTra.UaServer.Subscriptions;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Keeps the subscriptions of the server: creates, modifies, transfers and deletes them,
    /// answers Publish and Republish requests and drives the publishing timers, which also end
    /// subscriptions whose lifetime has passed.
    /// </summary>
    /// <remarks>
    /// Publish requests that find nothing to send wait in the queue of their session; the
    /// publishing timer answers them (through ServerManager.EndPublish) once a subscription of the
    /// session has notifications or a keep-alive is due.
    /// </remarks>
    public class SubscriptionManager : IDisposable
    {
        #region Constructors
        /// <summary>
        /// The limits are read once from the server's application and reused by every revision,
        /// count check and timer tick. No session queue exists until SessionOpened or the first
        /// Publish of that session.
        /// </summary>
        public SubscriptionManager(ServerManager server)
        {
            if (server == null) throw new ArgumentNullException("server");

            m_server = server;
            m_limits = new SubscriptionLimits(server.Application);
            m_subscriptions = new Dictionary<uint, Subscription>();
            m_ready = new HashSet<uint>();
            m_queues = new Dictionary<Session, PublishQueue>();
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before the table is emptied so that no tick works on
                // subscriptions being disposed. Unlike Shutdown, this does not complete waiting
                // Publish requests and does not update diagnostics.
                StopTimer();

                List<Subscription> subscriptions;

                lock (m_lock)
                {
                    subscriptions = new List<Subscription>(m_subscriptions.Values);
                    m_subscriptions.Clear();
                }

                // Disposal runs outside the lock, on the copy taken above.
                foreach (Subscription subscription in subscriptions)
                {
                    subscription.Dispose();
                }
            }
        }
        #endregion

        #region Startup and Shutdown
        /// <summary>
        /// Starts the publishing timer; it ticks at the publishing interval resolution.
        /// </summary>
        public void Startup()
        {
            // The resolution is a double and the cast drops any fraction, so a resolution of 50.0
            // gives a tick every 50 ms, with the first one 50 ms from now.
            int period = (int)m_limits.PublishingIntervalResolution;
            m_timer = new Timer(OnPublishTimer, null, period, period);
        }

        /// <summary>
        /// Stops publishing: waiting Publish requests fail and every subscription is deleted.
        /// </summary>
        public void Shutdown()
        {
            // Stopping the timer first keeps a tick from answering requests or marking
            // subscriptions ready while they are being taken out below.
            StopTimer();

            List<QueuedPublishRequest> requests = new List<QueuedPublishRequest>();
            List<Subscription> subscriptions;

            lock (m_lock)
            {
                // Requests are moved out under the lock and ended later with BadServerHalted. The
                // queues themselves stay in the dictionary, empty of requests.
                foreach (PublishQueue queue in m_queues.Values)
                {
                    requests.AddRange(queue.Requests);
                    queue.Requests.Clear();
                }

                subscriptions = new List<Subscription>(m_subscriptions.Values);
                m_subscriptions.Clear();
                m_ready.Clear();
            }

            foreach (QueuedPublishRequest request in requests)
            {
                m_server.EndPublish(request.Context, request.Incoming, StatusCodes.BadServerHalted, null, false);
            }

            foreach (Subscription subscription in subscriptions)
            {
                // Subscriptions are deleted with the server's own context, which has no session,
                // so RemoveSubscription also lowers each owner session's subscription count.
                RemoveSubscription(m_server.DefaultRequestContext, subscription);
            }
        }
        #endregion

        #region Session Events
        /// <summary>
        /// Makes the queue the Publish requests of the new session wait in.
        /// </summary>
        public void SessionOpened(Session session)
        {
            lock (m_lock)
            {
                // A session seen twice keeps its first queue, so requests already waiting in it
                // are not lost.
                if (!m_queues.ContainsKey(session))
                {
                    m_queues.Add(session, new PublishQueue(session));
                }
            }
        }

        /// <summary>
        /// Called when a session is activated; its subscriptions stay with it whatever identity it
        /// now has.
        /// </summary>
        public void SessionActivated(Session session, bool identityChanged)
        {
        }

        /// <summary>
        /// Fails the waiting Publish requests of a closed session and deletes its subscriptions, or
        /// keeps them for a transfer to another session until their lifetime ends.
        /// </summary>
        public void SessionClosed(Session session, bool deleteSubscriptions)
        {
            // Both lists are filled under the lock and acted on after it is released, because
            // EndPublish and deletion run code outside this class.
            List<QueuedPublishRequest> requests = new List<QueuedPublishRequest>();
            List<Subscription> subscriptions = new List<Subscription>();

            lock (m_lock)
            {
                PublishQueue queue;

                if (m_queues.TryGetValue(session, out queue))
                {
                    // The queue goes away with the session, so status messages still waiting in it
                    // are dropped. A later ExpireSubscription for a kept subscription then finds
                    // no queue to post to.
                    requests.AddRange(queue.Requests);
                    m_queues.Remove(session);
                }

                foreach (Subscription subscription in m_subscriptions.Values)
                {
                    if (Object.ReferenceEquals(subscription.Session, session))
                    {
                        subscriptions.Add(subscription);
                    }
                }

                // When subscriptions are kept, they stay in the table and in the ready set.
                // FindSubscription can still reach them for TransferSubscriptions until the
                // publishing timer expires them.
                if (deleteSubscriptions)
                {
                    foreach (Subscription subscription in subscriptions)
                    {
                        m_subscriptions.Remove(subscription.Id);
                        m_ready.Remove(subscription.Id);
                    }
                }
            }

            // Waiting requests of the closed session fail with BadSessionClosed, in the order they
            // were queued.
            foreach (QueuedPublishRequest request in requests)
            {
                m_server.EndPublish(request.Context, request.Incoming, StatusCodes.BadSessionClosed, null, false);
            }

            foreach (Subscription subscription in subscriptions)
            {
                if (deleteSubscriptions)
                {
                    RemoveSubscription(m_server.DefaultRequestContext, subscription);
                }
                else
                {
                    // A kept subscription is only told that its session closed; it is neither
                    // deleted nor disposed here.
                    subscription.SessionClosed();
                }
            }
        }
        #endregion

        #region Subscription Services
        public void CreateSubscription(
            RequestContext context,
            double requestedPublishingInterval,
            uint requestedLifetimeCount,
            uint requestedMaxKeepAliveCount,
            uint maxNotificationsPerPublish,
            bool publishingEnabled,
            byte priority,
            out uint subscriptionId,
            out double revisedPublishingInterval,
            out uint revisedLifetimeCount,
            out uint revisedMaxKeepAliveCount)
        {
            // The subscription is bound to the session of the request, so a context without a
            // session is refused.
            Session session = context.Session;

            if (session == null)
            {
                throw new StatusException(StatusCodes.BadSessionIdInvalid);
            }

            lock (m_lock)
            {
                // Both the server-wide count and this session's count are checked. With a
                // per-session limit of 2 and two subscriptions already on the session, a third
                // request fails with BadTooManySubscriptions even if the server has room.
                int sessionCount = 0;

                foreach (Subscription existing in m_subscriptions.Values)
                {
                    if (Object.ReferenceEquals(existing.Session, session))
                    {
                        sessionCount++;
                    }
                }

                if (m_subscriptions.Count >= m_limits.MaxSubscriptionCount || sessionCount >= m_limits.MaxSubscriptionsPerSession)
                {
                    throw new StatusException(StatusCodes.BadTooManySubscriptions);
                }
            }

            // The revised values start as the requested ones and are changed in place by
            // ReviseParameters. The revised maxNotificationsPerPublish is not returned to the
            // caller; only the new subscription receives it.
            revisedPublishingInterval = requestedPublishingInterval;
            revisedLifetimeCount = requestedLifetimeCount;
            revisedMaxKeepAliveCount = requestedMaxKeepAliveCount;
            ReviseParameters(ref revisedPublishingInterval, ref revisedLifetimeCount, ref revisedMaxKeepAliveCount, ref maxNotificationsPerPublish);

            // Ids are drawn from the shared counter field, passed by reference to
            // Utils.IncrementIdentifier.
            subscriptionId = Utils.IncrementIdentifier(ref m_nextId);

            Subscription subscription = new Subscription(
                m_server,
                session,
                m_limits,
                subscriptionId,
                revisedPublishingInterval,
                revisedLifetimeCount,
                revisedMaxKeepAliveCount,
                maxNotificationsPerPublish,
                priority,
                publishingEnabled);

            uint intervalCount;

            // The distinct interval count is taken under the same lock as the insertion, so it
            // includes the new subscription.
            lock (m_lock)
            {
                m_subscriptions.Add(subscriptionId, subscription);
                intervalCount = CountPublishingIntervals();
            }

            // True marks the diagnostics update as a creation; ModifySubscription passes null and
            // RemoveSubscription passes false.
            m_server.UpdateSubscriptionDiagnostics(context, true, intervalCount);
        }

        public void ModifySubscription(
            RequestContext context,
            uint subscriptionId,
            double requestedPublishingInterval,
            uint requestedLifetimeCount,
            uint requestedMaxKeepAliveCount,
            uint maxNotificationsPerPublish,
            byte priority,
            out double revisedPublishingInterval,
            out uint revisedLifetimeCount,
            out uint revisedMaxKeepAliveCount)
        {
            // The lookup is by id alone; GetSubscription raises BadSubscriptionIdInvalid for an
            // unknown id.
            Subscription subscription = GetSubscription(context, subscriptionId);

            revisedPublishingInterval = requestedPublishingInterval;
            revisedLifetimeCount = requestedLifetimeCount;
            revisedMaxKeepAliveCount = requestedMaxKeepAliveCount;
            ReviseParameters(ref revisedPublishingInterval, ref revisedLifetimeCount, ref revisedMaxKeepAliveCount, ref maxNotificationsPerPublish);

            // Modify receives the already revised values. The interval count is recomputed
            // afterwards because the subscription's publishing interval may now differ.
            subscription.Modify(context, revisedPublishingInterval, revisedLifetimeCount, revisedMaxKeepAliveCount, maxNotificationsPerPublish, priority);

            uint intervalCount;

            lock (m_lock)
            {
                intervalCount = CountPublishingIntervals();
            }

            m_server.UpdateSubscriptionDiagnostics(context, null, intervalCount);
        }

        public void SetPublishingMode(RequestContext context, bool publishingEnabled, UInt32Collection subscriptionIds, out StatusCodeCollection results)
        {
            // The results list gets one entry per id, in request order, so a failure for one id
            // does not stop the others.
            results = new StatusCodeCollection(subscriptionIds.Count);

            foreach (uint subscriptionId in subscriptionIds)
            {
                // The subscription is looked up by id alone. A StatusException from
                // SetPublishingMode becomes that id's result instead of failing the whole request.
                Subscription subscription = FindSubscription(subscriptionId);

                if (subscription == null)
                {
                    results.Add(StatusCodes.BadSubscriptionIdInvalid);
                    continue;
                }

                try
                {
                    subscription.SetPublishingMode(context, publishingEnabled);
                    results.Add(StatusCodes.Good);
                }
                catch (StatusException e)
                {
                    results.Add(e.StatusCode);
                }
            }
        }

        public void SetTriggering(
            RequestContext context,
            uint subscriptionId,
            uint triggeringItemId,
            UInt32Collection linksToAdd,
            UInt32Collection linksToRemove,
            out StatusCodeCollection addResults,
            out StatusCodeCollection removeResults)
        {
            // Null link lists are replaced with empty ones, so the subscription never receives a
            // null list.
            GetSubscription(context, subscriptionId).SetTriggering(
                context,
                triggeringItemId,
                linksToAdd ?? new UInt32Collection(),
                linksToRemove ?? new UInt32Collection(),
                out addResults,
                out removeResults);
        }

        /// <summary>
        /// Deletes the subscriptions of the session of the request.
        /// </summary>
        public void DeleteSubscriptions(RequestContext context, UInt32Collection subscriptionIds, out StatusCodeCollection results)
        {
            // Each id gets one result, in request order. Ids that are unknown or belong to another
            // session give BadSubscriptionIdInvalid. A repeated id fails the second time, because
            // its first occurrence already removed it from the table.
            results = new StatusCodeCollection(subscriptionIds.Count);
            List<Subscription> deleted = new List<Subscription>();

            lock (m_lock)
            {
                foreach (uint subscriptionId in subscriptionIds)
                {
                    Subscription subscription;

                    if (!m_subscriptions.TryGetValue(subscriptionId, out subscription) || !Object.ReferenceEquals(subscription.Session, context.Session))
                    {
                        results.Add(StatusCodes.BadSubscriptionIdInvalid);
                        continue;
                    }

                    m_subscriptions.Remove(subscriptionId);
                    m_ready.Remove(subscriptionId);
                    deleted.Add(subscription);
                    results.Add(StatusCodes.Good);
                }
            }

            // Deletion runs after the lock is released and uses the caller's context. Because
            // every deleted subscription belongs to the request's session, RemoveSubscription
            // skips its own owner count change here.
            foreach (Subscription subscription in deleted)
            {
                RemoveSubscription(context, subscription);
            }

            // If the session has no subscriptions left and no status message waiting, its queued
            // Publish requests can never be answered, so they fail here with BadNoSubscription.
            FailRequestsWithoutSubscriptions(context.Session);
        }

        /// <summary>
        /// Moves subscriptions to the session of the request (same user required).
        /// </summary>
        public void TransferSubscriptions(RequestContext context, UInt32Collection subscriptionIds, bool sendInitialValues, out TransferResultCollection results)
        {
            // Subscriptions are found by id alone. Whether the request may take a subscription is
            // decided by Subscription.Transfer, and its status goes into the result.
            results = new TransferResultCollection();

            foreach (uint subscriptionId in subscriptionIds)
            {
                Subscription subscription = FindSubscription(subscriptionId);

                if (subscription == null)
                {
                    results.Add(new TransferResult() { StatusCode = StatusCodes.BadSubscriptionIdInvalid });
                    continue;
                }

                // The owner is read before Transfer so that the old session's count and queue can
                // be handled after the move.
                Session previous = subscription.Session;
                TransferResult result = subscription.Transfer(context, sendInitialValues);

                // Session counts and waiting requests change only for a good transfer to a
                // different session. A transfer within the same session leaves both untouched.
                if (StatusCode.IsGood(result.StatusCode) && !Object.ReferenceEquals(previous, context.Session))
                {
                    ChangeSessionSubscriptionCount(previous, -1);
                    ChangeSessionSubscriptionCount(context.Session, 1);
                    // The old session may have lost its last subscription; if so, its waiting
                    // Publish requests fail with BadNoSubscription.
                    FailRequestsWithoutSubscriptions(previous);
                }

                results.Add(result);
            }
        }

        /// <summary>
        /// Returns the subscription with the id given, whichever session owns it.
        /// </summary>
        public Subscription GetSubscription(RequestContext context, uint subscriptionId)
        {
            // Unlike Republish, DeleteSubscriptions and the acknowledgements in Publish, this
            // lookup does not compare the subscription's session with the request's.
            Subscription subscription = FindSubscription(subscriptionId);

            if (subscription == null)
            {
                throw new StatusException(StatusCodes.BadSubscriptionIdInvalid);
            }

            return subscription;
        }

        /// <summary>
        /// Returns the subscriptions of a session, or all of them for a null session id.
        /// </summary>
        public List<Subscription> GetSubscriptions(NodeId sessionId)
        {
            // The returned list is a copy built under the lock, so callers can iterate it while
            // subscriptions are added or removed.
            lock (m_lock)
            {
                List<Subscription> subscriptions = new List<Subscription>();

                foreach (Subscription subscription in m_subscriptions.Values)
                {
                    // Matching uses the NodeId equality operator on the subscription's session id,
                    // and a null argument matches every subscription.
                    if (sessionId == null || subscription.SessionId == sessionId)
                    {
                        subscriptions.Add(subscription);
                    }
                }

                return subscriptions;
            }
        }

        public void ResendData(RequestContext context, uint subscriptionId)
        {
            GetSubscription(context, subscriptionId).ResendData(context);
        }

        public void ConditionRefresh(RequestContext context, uint subscriptionId)
        {
            // Validation is a separate call made first, so the refresh starts only if validation
            // returns without throwing.
            Subscription subscription = GetSubscription(context, subscriptionId);
            subscription.ValidateConditionRefresh(context);
            subscription.ConditionRefresh(context);
        }

        public void ConditionRefresh2(RequestContext context, uint subscriptionId, uint monitoredItemId)
        {
            // The monitored item id goes to both calls, and the refresh runs only after its
            // validation returns.
            Subscription subscription = GetSubscription(context, subscriptionId);
            subscription.ValidateConditionRefresh2(context, monitoredItemId);
            subscription.ConditionRefresh2(context, monitoredItemId);
        }
        #endregion

        #region Publish and Republish
        /// <summary>
        /// Handles a Publish request: applies its acknowledgements, then answers at once if a
        /// subscription of the session has something to send, else queues the request.
        /// </summary>
        /// <returns>The response if the request was answered, null if it waits.</returns>
        public PublishResponse Publish(RequestContext context, IList<SubscriptionAcknowledgement> acknowledgements, IEndpointIncomingRequest incoming)
        {
            // Publish needs a session, because its queue and the subscriptions it acknowledges are
            // both matched to the session by reference.
            Session session = context.Session;

            if (session == null)
            {
                throw new StatusException(StatusCodes.BadSessionIdInvalid);
            }

            StatusCodeCollection results = new StatusCodeCollection();

            // Acknowledgements are applied before any response is built. Their results travel with
            // the request, whether it is answered now or later by the timer.
            if (acknowledgements != null)
            {
                foreach (SubscriptionAcknowledgement acknowledgement in acknowledgements)
                {
                    Subscription subscription = FindSubscription(acknowledgement.SubscriptionId);

                    // An acknowledgement for an unknown subscription, or for one owned by another
                    // session, gets BadSubscriptionIdInvalid. The remaining acknowledgements are
                    // still processed, giving one result per acknowledgement, in order.
                    if (subscription == null || !Object.ReferenceEquals(subscription.Session, session))
                    {
                        results.Add(StatusCodes.BadSubscriptionIdInvalid);
                        continue;
                    }

                    try
                    {
                        results.Add(subscription.Acknowledge(context, acknowledgement.SequenceNumber));
                    }
                    catch (StatusException e)
                    {
                        results.Add(e.StatusCode);
                    }
                }
            }

            PublishResponse response;
            QueuedPublishRequest dropped = null;

            // Building the response, the subscription check and the queuing all happen under one
            // lock, so a timer tick cannot answer or mark this session in between.
            lock (m_lock)
            {
                PublishQueue queue = GetQueue(session);
                response = NextResponse(queue, context, results);

                if (response == null)
                {
                    // A request that cannot be answered and has no subscription to wait for fails
                    // at once. The throw leaves the lock statement, and nothing is queued.
                    if (!HasSubscriptions(session))
                    {
                        throw new StatusException(StatusCodes.BadNoSubscription);
                    }

                    // The queued request keeps its acknowledgement results, so the response the
                    // timer builds later carries them.
                    queue.Requests.AddLast(new QueuedPublishRequest(context, incoming, results));

                    // the oldest waiting request gives way when the session sends too many.
                    if (queue.Requests.Count > m_limits.MaxPublishRequestCount)
                    {
                        dropped = queue.Requests.First.Value;
                        queue.Requests.RemoveFirst();
                    }
                }
            }

            // The dropped request ends outside the lock with BadTooManyPublishRequests. With a
            // limit of 10, the 11th waiting request pushes out the first one.
            if (dropped != null)
            {
                m_server.EndPublish(dropped.Context, dropped.Incoming, StatusCodes.BadTooManyPublishRequests, null, false);
            }

            // An immediate answer is set on the incoming request here. A queued request returns
            // null and is answered later through ServerManager.EndPublish.
            if (response != null)
            {
                incoming.Response = response;
            }

            return response;
        }

        /// <summary>
        /// Completes a Publish request that waited; callbackData is its response.
        /// </summary>
        public PublishResponse CompletePublish(RequestContext context, IEndpointIncomingRequest incoming, StatusCode error, object callbackData)
        {
            // A bad completion status, such as the BadTimeout or BadSessionClosed that this class
            // passes to EndPublish, is raised as a StatusException with that code and no response
            // is built.
            if (StatusCode.IsBad(error))
            {
                throw new StatusException(error.Code);
            }

            // For a good completion, the data is cast to PublishResponse, set on the incoming
            // request and also returned.
            PublishResponse response = (PublishResponse)callbackData;
            incoming.Response = response;
            return response;
        }

        /// <summary>
        /// Returns a message that was sent and not yet acknowledged.
        /// </summary>
        public NotificationMessage Republish(RequestContext context, uint subscriptionId, uint retransmitSequenceNumber)
        {
            Subscription subscription = FindSubscription(subscriptionId);

            // Subscriptions of other sessions are refused with the same code as unknown ids, so
            // the caller cannot tell the two cases apart.
            if (subscription == null || !Object.ReferenceEquals(subscription.Session, context.Session))
            {
                throw new StatusException(StatusCodes.BadSubscriptionIdInvalid);
            }

            return subscription.Republish(context, retransmitSequenceNumber);
        }
        #endregion

        #region Private Methods
        private void StopTimer()
        {
            // Exchange takes the timer out atomically, so Dispose and Shutdown can both call this
            // while only one of them disposes the timer.
            Timer timer = Interlocked.Exchange(ref m_timer, null);

            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// m_lock is held only for the lookup, so the subscription can leave the table as soon as
        /// this returns.
        /// </summary>
        private Subscription FindSubscription(uint subscriptionId)
        {
            lock (m_lock)
            {
                Subscription subscription;
                m_subscriptions.TryGetValue(subscriptionId, out subscription);
                return subscription;
            }
        }

        /// <summary>
        /// Returns the queue of a session (made if the session was opened before the manager knew it).
        /// </summary>
        private PublishQueue GetQueue(Session session)
        {
            // Must be called with m_lock held, because it may add to m_queues. A Publish that
            // arrives before SessionOpened gets its queue here.
            PublishQueue queue;

            if (!m_queues.TryGetValue(session, out queue))
            {
                queue = new PublishQueue(session);
                m_queues.Add(session, queue);
            }

            return queue;
        }

        /// <summary>
        /// Makes one pass over the table, matching by session reference. Callers hold m_lock.
        /// </summary>
        private bool HasSubscriptions(Session session)
        {
            foreach (Subscription subscription in m_subscriptions.Values)
            {
                if (Object.ReferenceEquals(subscription.Session, session))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the next response for a session: a pending status message first, else a message
        /// of its ready subscription with the highest priority. Called with m_lock held.
        /// </summary>
        private PublishResponse NextResponse(PublishQueue queue, RequestContext context, StatusCodeCollection results)
        {
            // Status messages, such as the BadTimeout message of an expired subscription, go out
            // before any data. Their response carries that subscription's id, no available
            // sequence numbers and MoreNotifications false.
            if (queue.StatusMessages.Count > 0)
            {
                KeyValuePair<uint, NotificationMessage> status = queue.StatusMessages.Dequeue();
                return CreateResponse(status.Key, new UInt32Collection(), false, status.Value, results);
            }

            // Only ids in the ready set that are still in the table and belong to this session
            // become candidates. Other ids are skipped without being removed from the set.
            List<Subscription> candidates = new List<Subscription>();

            foreach (uint subscriptionId in m_ready)
            {
                Subscription subscription;

                if (m_subscriptions.TryGetValue(subscriptionId, out subscription) && Object.ReferenceEquals(subscription.Session, queue.Session))
                {
                    candidates.Add(subscription);
                }
            }

            // Sorting is by descending priority, so a subscription with priority 200 is asked
            // before one with priority 10. The order among equal priorities is not fixed, because
            // List.Sort is not stable.
            candidates.Sort((a, b) => b.Priority.CompareTo(a.Priority));

            foreach (Subscription subscription in candidates)
            {
                UInt32Collection availableSequenceNumbers;
                bool moreNotifications;

                // Subscription.Publish runs with m_lock held, because both callers of NextResponse
                // hold it.
                NotificationMessage message = subscription.Publish(context, out availableSequenceNumbers, out moreNotifications);

                // A subscription with nothing more to send leaves the ready set even when it just
                // gave a message, and waits for a later tick to mark it again.
                if (!moreNotifications)
                {
                    m_ready.Remove(subscription.Id);
                }

                // A null message moves on to the next candidate. One response carries at most one
                // subscription's message, and null comes back when no candidate produced one.
                if (message != null)
                {
                    return CreateResponse(subscription.Id, availableSequenceNumbers, moreNotifications, message, results);
                }
            }

            return null;
        }

        private static PublishResponse CreateResponse(uint subscriptionId, UInt32Collection availableSequenceNumbers, bool moreNotifications, NotificationMessage message, StatusCodeCollection results)
        {
            return new PublishResponse()
            {
                SubscriptionId = subscriptionId,
                AvailableSequenceNumbers = availableSequenceNumbers,
                MoreNotifications = moreNotifications,
                NotificationMessage = message,
                Results = results,
                DiagnosticInfos = new DiagnosticInfoCollection()
            };
        }

        /// <summary>
        /// Ticks the timers of all subscriptions, ends the expired ones and answers the waiting
        /// Publish requests that now have something to receive or whose time is up.
        /// </summary>
        private void OnPublishTimer(object state)
        {
            // a tick that takes longer than the period is not overlapped by the next one.
            if (!Monitor.TryEnter(m_timerLock))
            {
                return;
            }

            try
            {
                // The table is copied so that PublishTimerExpired can run on each subscription
                // without holding m_lock.
                List<Subscription> subscriptions;

                lock (m_lock)
                {
                    subscriptions = new List<Subscription>(m_subscriptions.Values);
                }

                List<Subscription> expired = new List<Subscription>();

                foreach (Subscription subscription in subscriptions)
                {
                    // Expired subscriptions are collected for expiry, Idle ones are left alone,
                    // and any other state puts the id in the ready set.
                    PublishingState publishingState = subscription.PublishTimerExpired();

                    if (publishingState == PublishingState.Expired)
                    {
                        expired.Add(subscription);
                    }
                    else if (publishingState != PublishingState.Idle)
                    {
                        lock (m_lock)
                        {
                            m_ready.Add(subscription.Id);
                        }
                    }
                }

                // Expiry runs after the loop, so each expired subscription's status message is
                // queued before the queues are served later in this same tick.
                foreach (Subscription subscription in expired)
                {
                    ExpireSubscription(subscription);
                }

                List<KeyValuePair<QueuedPublishRequest, PublishResponse>> answered = new List<KeyValuePair<QueuedPublishRequest, PublishResponse>>();
                List<QueuedPublishRequest> timedOut = new List<QueuedPublishRequest>();
                // The tick count is read once, so every waiting request in this tick is judged
                // against the same time.
                long now = Utils.GetTickCount();

                lock (m_lock)
                {
                    foreach (PublishQueue queue in m_queues.Values)
                    {
                        // Removing nodes during the walk works because the next node is saved
                        // before the current one is unlinked.
                        LinkedListNode<QueuedPublishRequest> node = queue.Requests.First;

                        while (node != null)
                        {
                            LinkedListNode<QueuedPublishRequest> next = node.Next;

                            // A deadline of 0 means the request never times out here. Otherwise, a
                            // request whose deadline is earlier than now is taken out and later
                            // ended with BadTimeout.
                            if (node.Value.Context.OperationDeadline != 0 && node.Value.Context.OperationDeadline < now)
                            {
                                timedOut.Add(node.Value);
                                queue.Requests.Remove(node);
                            }

                            node = next;
                        }

                        // The oldest waiting request is answered first. The loop stops at the
                        // first request that no status message or subscription of the session can
                        // answer, leaving that request and the later ones queued.
                        while (queue.Requests.Count > 0)
                        {
                            QueuedPublishRequest request = queue.Requests.First.Value;
                            PublishResponse response = NextResponse(queue, request.Context, request.Results);

                            if (response == null)
                            {
                                break;
                            }

                            queue.Requests.RemoveFirst();
                            answered.Add(new KeyValuePair<QueuedPublishRequest, PublishResponse>(request, response));
                        }
                    }
                }

                // Timed-out requests are ended before the answered ones, and both happen after the
                // lock is released.
                foreach (QueuedPublishRequest request in timedOut)
                {
                    m_server.EndPublish(request.Context, request.Incoming, StatusCodes.BadTimeout, null, false);
                }

                foreach (KeyValuePair<QueuedPublishRequest, PublishResponse> entry in answered)
                {
                    m_server.EndPublish(entry.Key.Context, entry.Key.Incoming, StatusCodes.Good, entry.Value, false);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so it does not escape the timer
                // callback onto the thread pool.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error in the publishing timer.");
            }
            finally
            {
                // The timer lock is released even after a failure, so the next tick can run.
                Monitor.Exit(m_timerLock);
            }
        }

        /// <summary>
        /// Ends a subscription whose lifetime passed; its session learns it from a status message.
        /// </summary>
        private void ExpireSubscription(Subscription subscription)
        {
            // PublishTimeout is called and the status message is made before the subscription
            // leaves the table, so the message is ready by the time the queue is posted.
            subscription.PublishTimeout();
            NotificationMessage message = subscription.NewStatusMessage(StatusCodes.BadTimeout);

            lock (m_lock)
            {
                m_subscriptions.Remove(subscription.Id);
                m_ready.Remove(subscription.Id);

                PublishQueue queue;

                // If the owner's queue is gone, as after SessionClosed kept the subscription, the
                // status message is posted nowhere.
                if (m_queues.TryGetValue(subscription.Session, out queue))
                {
                    queue.StatusMessages.Enqueue(new KeyValuePair<uint, NotificationMessage>(subscription.Id, message));
                }
            }

            subscription.TraceState("EXPIRED");
            // Deletion uses the server's own context, so RemoveSubscription lowers the owner
            // session's subscription count.
            RemoveSubscription(m_server.DefaultRequestContext, subscription);
        }

        /// <summary>
        /// Deletes a subscription already taken out of the table and updates the diagnostics.
        /// </summary>
        private void RemoveSubscription(RequestContext context, Subscription subscription)
        {
            // Delete runs before the interval count, and the count is read from the table, which
            // no longer contains this subscription.
            subscription.Delete(context);

            uint intervalCount;

            lock (m_lock)
            {
                intervalCount = CountPublishingIntervals();
            }

            // the server's own context has no session: the count of the owner is changed here.
            if (!Object.ReferenceEquals(context.Session, subscription.Session))
            {
                ChangeSessionSubscriptionCount(subscription.Session, -1);
            }

            // False marks the diagnostics update as a deletion. The subscription is disposed only
            // after every other step.
            m_server.UpdateSubscriptionDiagnostics(context, false, intervalCount);
            subscription.Dispose();
        }

        private static void ChangeSessionSubscriptionCount(Session session, int change)
        {
            // A null session changes nothing.
            if (session == null)
            {
                return;
            }

            lock (session.DiagnosticsLock)
            {
                // The unsigned count and the signed change add as a long and are cast back, so a
                // count of 3 with a change of -1 stores 2. The session's own diagnostics lock
                // guards the update.
                session.SessionDiagnostics.SessionDiagnostics.CurrentSubscriptionsCount = (uint)(session.SessionDiagnostics.SessionDiagnostics.CurrentSubscriptionsCount + change);
            }
        }

        /// <summary>
        /// Waiting Publish requests of a session left without subscriptions fail with BadNoSubscription.
        /// </summary>
        private void FailRequestsWithoutSubscriptions(Session session)
        {
            List<QueuedPublishRequest> requests = new List<QueuedPublishRequest>();

            lock (m_lock)
            {
                PublishQueue queue;

                // Nothing fails while the session still has a subscription or a waiting status
                // message, because that message can still answer a waiting request on a later
                // tick.
                if (session == null || HasSubscriptions(session) || !m_queues.TryGetValue(session, out queue) || queue.StatusMessages.Count > 0)
                {
                    return;
                }

                requests.AddRange(queue.Requests);
                queue.Requests.Clear();
            }

            foreach (QueuedPublishRequest request in requests)
            {
                m_server.EndPublish(request.Context, request.Incoming, StatusCodes.BadNoSubscription, null, false);
            }
        }

        /// <summary>
        /// The number of distinct publishing intervals in use. Called with m_lock held.
        /// </summary>
        private uint CountPublishingIntervals()
        {
            // Intervals are compared as doubles, so subscriptions at 100, 100 and 500 ms count as
            // 2.
            HashSet<double> intervals = new HashSet<double>();

            foreach (Subscription subscription in m_subscriptions.Values)
            {
                intervals.Add(subscription.PublishingInterval);
            }

            return (uint)intervals.Count;
        }

        /// <summary>
        /// Brings the requested parameters within the limits: the interval to a multiple of the
        /// resolution, the keep-alive and lifetime within their time limits (the lifetime at least
        /// three keep-alives) and the notifications per publish to at most the limit.
        /// </summary>
        private void ReviseParameters(ref double publishingInterval, ref uint lifetimeCount, ref uint maxKeepAliveCount, ref uint maxNotificationsPerPublish)
        {
            // NaN fails every comparison, so it is tested directly. A NaN or too-small interval
            // becomes the minimum.
            if (Double.IsNaN(publishingInterval) || publishingInterval < m_limits.MinPublishingInterval)
            {
                publishingInterval = m_limits.MinPublishingInterval;
            }

            // Rounding goes up to a multiple of the resolution before the maximum caps the value.
            // With a resolution of 100, a request of 250 becomes ceil(2.5) * 100 = 300.
            publishingInterval = Math.Ceiling(publishingInterval / m_limits.PublishingIntervalResolution) * m_limits.PublishingIntervalResolution;
            publishingInterval = Math.Min(publishingInterval, m_limits.MaxPublishingInterval);

            // The keep-alive time is the publishing interval times the count, with a count of 0
            // treated as 1, then clamped to the keep-alive limits. An interval of 300 ms with 10
            // keep-alives gives 3000 ms, if that lies within the limits.
            double keepAliveInterval = Math.Max(publishingInterval * Math.Max(maxKeepAliveCount, 1u), m_limits.MinKeepAliveInterval);
            keepAliveInterval = Math.Min(keepAliveInterval, m_limits.MaxKeepAliveInterval);
            // The count is derived back from the clamped time, rounded up and never below 1, so
            // 3000 ms at 300 ms gives 10.
            maxKeepAliveCount = (uint)Math.Max(Math.Ceiling(keepAliveInterval / publishingInterval), 1);

            // The lifetime is clamped to its time limits the same way before being turned back
            // into a count.
            double lifetime = Math.Max(publishingInterval * lifetimeCount, m_limits.MinLifetime);
            lifetime = Math.Min(lifetime, m_limits.MaxLifetime);
            // The lifetime count is at least three keep-alive counts. Continuing the example, a
            // requested lifetime count of 5 gives ceil(1500 / 300) = 5 if 1500 ms lies within the
            // limits, and then max(5, 3 * 10) = 30.
            lifetimeCount = Math.Max((uint)Math.Ceiling(lifetime / publishingInterval), 3 * maxKeepAliveCount);

            // A limit of 0 leaves the request as it is. Otherwise a request of 0, or one above the
            // limit, is set to the limit, while a smaller nonzero request is kept.
            if (m_limits.MaxNotificationsPerPublish > 0 && (maxNotificationsPerPublish == 0 || maxNotificationsPerPublish > m_limits.MaxNotificationsPerPublish))
            {
                maxNotificationsPerPublish = m_limits.MaxNotificationsPerPublish;
            }
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// Guards m_subscriptions, m_ready, m_queues and the contents of each queue.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Held for a whole timer tick, only to skip overlapping ticks. It is separate from m_lock,
        /// so service calls are not blocked for the length of a tick.
        /// </summary>
        private readonly object m_timerLock = new object();
        private readonly ServerManager m_server;
        private readonly SubscriptionLimits m_limits;
        private readonly Dictionary<uint, Subscription> m_subscriptions;
        /// <summary>
        /// Ids the timer marked as having something to send. NextResponse removes an id once its
        /// subscription reports no more notifications.
        /// </summary>
        private readonly HashSet<uint> m_ready;
        /// <summary>
        /// Keyed by session. Each queue holds the session's waiting Publish requests in arrival
        /// order, plus status messages that go out before any data.
        /// </summary>
        private readonly Dictionary<Session, PublishQueue> m_queues;
        /// <summary>
        /// The counter that subscription ids are drawn from.
        /// </summary>
        private long m_nextId;
        /// <summary>
        /// Null before Startup and after StopTimer.
        /// </summary>
        private Timer m_timer;
        #endregion
    }
}
