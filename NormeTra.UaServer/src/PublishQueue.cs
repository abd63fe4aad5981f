using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer.Subscriptions
{
    /// <summary>
    /// A Publish request waiting for a subscription of its session to have something to send.
    /// </summary>
    internal class QueuedPublishRequest
    {
        public QueuedPublishRequest(RequestContext context, IEndpointIncomingRequest incoming, StatusCodeCollection results)
        {
            Context = context;
            Incoming = incoming;
            Results = results;
        }

        public RequestContext Context { get; private set; }

        public IEndpointIncomingRequest Incoming { get; private set; }

        /// <summary>
        /// The results of the acknowledgements the request carried.
        /// </summary>
        public StatusCodeCollection Results { get; private set; }
    }

    /// <summary>
    /// The Publish requests of one session waiting for notifications, oldest first, and the status
    /// messages (expired subscriptions) still to be sent to it.
    /// </summary>
    internal class PublishQueue
    {
        public PublishQueue(Session session)
        {
            Session = session;
            Requests = new LinkedList<QueuedPublishRequest>();
            StatusMessages = new Queue<KeyValuePair<uint, NotificationMessage>>();
        }

        public Session Session { get; private set; }

        public LinkedList<QueuedPublishRequest> Requests { get; private set; }

        /// <summary>
        /// Status change messages keyed by the id of the subscription they report on.
        /// </summary>
        public Queue<KeyValuePair<uint, NotificationMessage>> StatusMessages { get; private set; }
    }
}
