/*
 * Starts one OPC UA server in-process and tests its sessions, subscriptions, publishing,
 * aggregates, method calls, node creation and internal-client monitored items. UaServerFixture
 * builds the application settings, starts the server on a background thread, waits for the start
 * callback, keeps the start trace and creates one writable Double variable; xUnit shares this
 * fixture across every test of UaServerTests. Tests either call ServerManager methods directly
 * with a session's authentication token or go through Send, which schedules a request as an
 * endpoint would and blocks until it completes. Several tests write to the one shared variable and
 * open sessions on the one server, so they watch for their own values and filter session events by
 * name. UseEndpoint must set the thread's channel context before CreateSession or Send, and
 * Dispose must stop the server before releasing the trace file and deleting the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NormeTra.UaBase;
using NormeTra.UaSchema;
using NormeTra.UaServer;
using Xunit;

namespace NorsaVex.OPCServer.Tests
{
    /// <summary>
    /// One UaServer ServerManager, started by an ApplicationInstance of the stand-in as UAInterface starts it, shared by the class.
    /// </summary>
    public sealed class UaServerFixture : IDisposable
    {
        /// <summary>
        /// Fresh temporary directory for this fixture. It holds the trace file, and Dispose deletes
        /// it recursively.
        /// </summary>
        private readonly string directory;
        /// <summary>
        /// Runs Application.Start, which may not return until the server stops. Dispose joins it
        /// after Server.Stop.
        /// </summary>
        private readonly Thread serverThread;

        /// <summary>
        /// The order matters: settings go to the application before Start, and the variable is
        /// created only after the start event has fired and the trace has been read.
        /// </summary>
        public UaServerFixture()
        {
            // The "N" format gives the GUID as 32 hex digits without hyphens, so concurrent runs
            // get distinct directory names.
            directory = Path.Combine(Path.GetTempPath(), "UaServerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var traceFile = Path.Combine(directory, "trace.log");

            // The ApplicationUri set here is what ServerObjectIsBrowsedAndRead expects to find in
            // the server's NamespaceArray. The server listens only on the one loopback base
            // address.
            var settings = new SecuredApplication
            {
                ApplicationName = "UaServerTests",
                ApplicationUri = "urn:localhost:UaServerTests",
                ApplicationType = ApplicationType.Server,
                ProductName = "UaServerTests",
                BaseAddresses = new ListOfBaseAddresses { "opc.tcp://127.0.0.1:48401" }
            };
            // StartTrace is read from this trace file, and ServerStartsRunningAsEvaluation checks
            // it for a start message and for no error lines.
            settings.Set(new TraceSettings { MasterTraceEnabled = true, DefaultTraceLevel = TraceLevel.Warning, TraceFile = traceFile });
            // The smallest session timeout the server allows, so a session can time out within the test.
            settings.Set(new SessionSettings { MinSessionTimeout = 1000 });

            // Application and Server are created here but connected only by the Start call below.
            Application = new ApplicationInstance();
            Application.SetApplicationSettings(settings);
            Server = new ServerManager();

            // Start blocks until the server stops when the process is not interactive (always under Mono).
            var started = new ManualResetEvent(false);
            // The callback passed to Start sets the event, so the constructor can go on while this
            // thread stays inside Start. IsBackground keeps the thread from holding the process
            // open if the Join in Dispose gives up.
            serverThread = new Thread(() => Application.Start(Server, state => started.Set(), null)) { IsBackground = true };
            serverThread.Start();
            // If the server does not start within 30 s, this assertion throws from the fixture
            // constructor, and every test of the class then fails.
            Assert.True(started.WaitOne(30000), "server did not start");

            // FileShare.ReadWrite lets the file be opened while the trace still holds it open for
            // writing. The snapshot contains only what was written by this point.
            using (var reader = new StreamReader(new FileStream(traceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                StartTrace = reader.ReadToEnd();
            }

            // String identifier in namespace index 1. The same index is used for the BrowseName
            // below.
            WrittenValueId = new NodeId("UaServerTests.Written", 1);
            // The variable sits under the Objects folder with read and write access and starts at
            // 1.0. Tests later write 42.5, -3.25, 1.5, 2.0, 4.0 and 7.5 to it, so no test relies
            // on its value before its own write.
            Server.CoreNodeManager.CreateVariable(Server.DefaultRequestContext, new CreateVariableSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder,
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                RequestedNodeId = WrittenValueId,
                BrowseName = new QualifiedName("Written", 1),
                AccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite,
                DataType = DataTypeIds.Double,
                ValueRank = ValueRanks.Scalar,
                TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
                Value = 1.0
            });
        }

        public ApplicationInstance Application { get; }
        public ServerManager Server { get; }

        /// <summary>
        /// A writable Double variable the tests monitor.
        /// </summary>
        public NodeId WrittenValueId { get; }

        /// <summary>
        /// The trace written by the start sequence.
        /// </summary>
        public string StartTrace { get; }

        /// <summary>
        /// Requests of this thread come through the server's first endpoint.
        /// </summary>
        public void UseEndpoint()
        {
            // The context goes into SecureChannelContext.Current, so it belongs to the calling
            // thread. CreateSession and Send call this themselves, which lets any test thread use
            // them no matter which thread built the fixture.
            SecureChannelContext.Current = new SecureChannelContext("1", Application.Endpoints[0], MessageEncoding.Binary);
        }

        /// <summary>
        /// Creates a session on the first endpoint, with a 32-byte zero nonce and no client
        /// certificate. It returns the session id and hands out the authentication token that every
        /// later request header of that session must carry.
        /// </summary>
        public NodeId CreateSession(string sessionName, double requestedTimeout, out NodeId authenticationToken)
        {
            UseEndpoint();
            NodeId sessionId;
            double revisedTimeout;
            byte[] serverNonce, serverCertificate;
            EndpointDescriptionCollection endpoints;
            SignedSoftwareCertificateCollection softwareCertificates;
            SignatureData signature;
            uint maxRequestSize;
            // Only the session id and token are kept. The revised timeout and the other outputs
            // are discarded, so callers never learn whether the requested timeout was changed.
            var header = Server.CreateSession(new RequestHeader(), new ApplicationDescription { ApplicationUri = "urn:localhost:UaServerTests:Client" }, null,
                Application.Endpoints[0].EndpointUrl, sessionName, new byte[32], null, requestedTimeout, 0,
                out sessionId, out authenticationToken, out revisedTimeout, out serverNonce, out serverCertificate, out endpoints, out softwareCertificates, out signature, out maxRequestSize);
            // The assertion is checked here, so a failed session creation stops the test before
            // any token is used.
            Assert.True(StatusCode.IsGood(header.ServiceResult));
            return sessionId;
        }

        /// <summary>
        /// Activates with an empty signature, no client software certificates and the locale "en".
        /// The service result is returned rather than asserted, so callers decide what to check. An
        /// unknown token surfaces as a StatusException instead, as
        /// SessionIsCreatedActivatedAndClosedWithItsEvents shows.
        /// </summary>
        public StatusCode ActivateSession(NodeId authenticationToken)
        {
            byte[] serverNonce;
            StatusCodeCollection results;
            DiagnosticInfoCollection diagnosticInfos;
            return Server.ActivateSession(new RequestHeader { AuthenticationToken = authenticationToken }, new SignatureData(), new SignedSoftwareCertificateCollection(),
                new StringCollection { "en" }, null, null, out serverNonce, out results, out diagnosticInfos).ServiceResult;
        }

        /// <summary>
        /// Schedules the request (through the endpoint, as a transport would) and waits for its response.
        /// </summary>
        public T Send<T>(IServiceRequest request) where T : class, IServiceResponse
        {
            // This sets the thread's channel context before scheduling, as the server reads it
            // when it takes up the request.
            UseEndpoint();
            var incoming = new IncomingRequest(request);
            // The request is completed through OperationCompleted, or refused through
            // CallSynchronously. Either path sets Done.
            Server.ScheduleIncomingRequest(incoming);
            Assert.True(incoming.Done.WaitOne(10000), "request not completed");
            // Error is checked before Response is touched. On the CallSynchronously path Response
            // stays null and Error is BadNotSupported, so the failure shows here and not as a null
            // reference.
            Assert.True(StatusCode.IsGood(incoming.Error), "request failed: " + incoming.Error);
            // A response of another type than T makes this cast throw InvalidCastException.
            return (T)incoming.Response;
        }

        /// <summary>
        /// Teardown order: stop the server, let Start return on its thread, close the process-wide
        /// trace file, and only then delete the directory that holds it.
        /// </summary>
        public void Dispose()
        {
            Server.Stop();
            // The Join result is ignored. If the thread is still running after 10 s, it is a
            // background thread and does not block process exit.
            serverThread.Join(10000);
            // The trace is process-wide: close its file before removing it.
            TraceBase.ApplyGlobalSettings(new TraceSettings(), false);
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Carries one request into the server and hands its outcome back to the waiting Send. Done
        /// is a ManualResetEvent, so once set it stays set.
        /// </summary>
        private sealed class IncomingRequest : IEndpointIncomingRequest
        {
            public IncomingRequest(IServiceRequest request)
            {
                Request = request;
            }

            public IServiceRequest Request { get; }
            public IServiceResponse Response { get; set; }
            public StatusCode Error { get; private set; }
            public ManualResetEvent Done { get; } = new ManualResetEvent(false);

            /// <summary>
            /// Nothing is executed on this path. The request is answered with BadNotSupported, and
            /// the waiter is released so Send fails at once instead of waiting out its 10 s.
            /// </summary>
            public void CallSynchronously()
            {
                Error = StatusCodes.BadNotSupported;
                Done.Set();
            }

            /// <summary>
            /// Response and Error are assigned before Done is set, so the thread woken in Send sees
            /// both values.
            /// </summary>
            public void OperationCompleted(IServiceResponse response, StatusCode error)
            {
                Response = response;
                Error = error;
                Done.Set();
            }
        }
    }

    /// <summary>
    /// xUnit builds one UaServerFixture for this class and passes it to each test instance. All
    /// tests therefore share one server, one variable and one trace.
    /// </summary>
    public class UaServerTests : IClassFixture<UaServerFixture>
    {
        private readonly UaServerFixture fixture;
        private readonly ServerManager server;

        public UaServerTests(UaServerFixture fixture)
        {
            this.fixture = fixture;
            server = fixture.Server;
        }

        [Fact]
        public void ServerStartsRunningAsEvaluation()
        {
            // DefaultRequestContext lets InternalClient read without a session.
            var context = server.DefaultRequestContext;

            Assert.True(server.IsRunning);
            Assert.Contains(" started.", fixture.StartTrace);
            Assert.DoesNotContain("] Error ", fixture.StartTrace);
            // i=2259: Server/ServerStatus/State.
            var state = server.InternalClient.ReadAttribute<object>(context, new NodeId(2259u, 0), Attributes.Value, null);
            Assert.Equal(ServerState.Running, (ServerState)Convert.ToInt32(state));
            // Both properties are found under VendorServerInfo by their namespace-1 browse names.
            Assert.Equal("None", server.InternalClient.ReadValue<string>(context, ObjectIds.Server_VendorServerInfo, new QualifiedName("SdkLicenseOwner", 1), null));
            Assert.Equal("Evaluation - Expires After 1 Hour", server.InternalClient.ReadValue<string>(context, ObjectIds.Server_VendorServerInfo, new QualifiedName("SdkLicenseStatus", 1), null));
        }

        [Fact]
        public void ServerObjectIsBrowsedAndRead()
        {
            var context = server.DefaultRequestContext;

            // A forward browse of every hierarchical reference, subtypes included, from the Server
            // object. The assertions below only need the browse names of the targets.
            var references = server.InternalClient.Browse(context, null, new BrowseDescription
            {
                NodeId = ObjectIds.Server,
                BrowseDirection = BrowseDirection.Forward,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                // every field of the references.
                ResultMask = 63
            });
            // Reads three attributes in one call. The results come back in request order, which is
            // why values[0], values[1] and values[2] are matched to BrowseName, NodeClass and
            // NamespaceArray.
            var values = server.InternalClient.Read(context, TimestampsToReturn.Neither, new List<ReadValueId>
            {
                new ReadValueId { NodeId = ObjectIds.Server, AttributeId = Attributes.BrowseName },
                new ReadValueId { NodeId = ObjectIds.Server, AttributeId = Attributes.NodeClass },
                // i=2255: Server/NamespaceArray.
                new ReadValueId { NodeId = new NodeId(2255u, 0), AttributeId = Attributes.Value }
            });

            var names = references.Select(r => r.BrowseName.Name).ToList();
            Assert.Contains("ServerStatus", names);
            Assert.Contains("VendorServerInfo", names);
            Assert.Contains("Trace", names);
            Assert.Equal(new QualifiedName("Server"), values[0].Value);
            Assert.Equal((int)NodeClass.Object, Convert.ToInt32(values[1].Value));
            // The NamespaceArray value is cast to string[] and must contain the ApplicationUri set
            // in the fixture.
            Assert.Contains("urn:localhost:UaServerTests", (string[])values[2].Value);
        }

        [Fact]
        public void SessionIsCreatedActivatedAndClosedWithItsEvents()
        {
            // Handlers can run on server threads, so the list is locked on every add.
            var events = new List<string>();
            var closing = new ManualResetEvent(false);
            // One handler serves all three events, and the reason tells them apart. Each entry is
            // the reason and the session id, such as "Created " followed by the id.
            SessionEventHandler handler = (session, reason) =>
            {
                // Sessions of other tests may close meanwhile.
                if (session.SessionName != "Events") return;
                lock (events) events.Add(reason + " " + session.Id);
                if (reason == SessionEventReason.Closing) closing.Set();
            };
            // Handlers are attached before the session is created, so the Created event is not
            // missed.
            server.SessionManager.SessionCreated += handler;
            server.SessionManager.SessionActivated += handler;
            server.SessionManager.SessionClosing += handler;
            try
            {
                NodeId token;
                var sessionId = fixture.CreateSession("Events", 60000, out token);
                var activated = fixture.ActivateSession(token);
                // Passing true asks the server to delete the session's subscriptions along with
                // it.
                var closed = server.CloseSession(new RequestHeader { AuthenticationToken = token }, true).ServiceResult;

                Assert.True(StatusCode.IsGood(activated));
                Assert.True(StatusCode.IsGood(closed));
                // The session closes on a thread of the server's pool after the response.
                Assert.True(closing.WaitOne(5000));
                // The exact sequence is asserted. Created, Activated and Closing must arrive once
                // each, in that order, for this session id.
                Assert.Equal(new[] { "Created " + sessionId, "Activated " + sessionId, "Closing " + sessionId }, events);
                // A random GUID token matches no session. The server rejects it by throwing
                // StatusException with BadSessionIdInvalid rather than returning a bad result.
                var refused = Assert.Throws<StatusException>(() => fixture.ActivateSession(new NodeId(Guid.NewGuid(), 0)));
                Assert.Equal(StatusCodes.BadSessionIdInvalid, refused.StatusCode.Code);
            }
            finally
            {
                // Detaching in finally keeps the handler off the shared SessionManager even when
                // an assertion above fails.
                server.SessionManager.SessionCreated -= handler;
                server.SessionManager.SessionActivated -= handler;
                server.SessionManager.SessionClosing -= handler;
            }
        }

        [Fact]
        public void SubscriptionIsCreatedAndAMonitoredItemDeliversAWrittenValue()
        {
            var context = server.DefaultRequestContext;
            NodeId token;
            fixture.CreateSession("Subscription", 60000, out token);
            fixture.ActivateSession(token);
            var changes = new List<object>();
            var delivered = new ManualResetEvent(false);
            uint subscriptionId, revisedLifetimeCount, revisedMaxKeepAliveCount;
            double revisedPublishingInterval;

            // The arguments are publishing interval 100 ms, lifetime count 100, keep-alive count
            // 10, no limit on notifications per publish (0), publishing enabled, and priority 0.
            // The assertion on revisedPublishingInterval checks that the server kept 100.
            var created = server.CreateSubscription(new RequestHeader { AuthenticationToken = token }, 100, 100, 10, 0, true, 0,
                out subscriptionId, out revisedPublishingInterval, out revisedLifetimeCount, out revisedMaxKeepAliveCount).ServiceResult;
            // The item is made through InternalClient with the default context, not in the
            // subscription above. Changes therefore reach the callback directly, without Publish
            // calls.
            var results = server.InternalClient.CreateDataMonitoredItems(context, new List<InternalClientFullDataMonitoredItem>
            {
                new InternalClientFullDataMonitoredItem
                {
                    NodeId = fixture.WrittenValueId,
                    AttributeId = Attributes.Value,
                    QueueSize = 10,
                    Callback = (ctx, handle, change, data) =>
                    {
                        // Every value seen is collected so the failure message can list it,
                        // including the initial value and writes by other tests.
                        lock (changes) changes.Add(change.Value.Value);
                        // Only 42.5 releases the wait, so earlier values such as the variable's
                        // current one do not end the test early.
                        if (Equals(change.Value.Value, 42.5)) delivered.Set();
                    }
                }
            });
            // The write comes after the item exists, so the change to 42.5 must be sampled and
            // delivered.
            var written = server.InternalClient.WriteAttribute(context, fixture.WrittenValueId, Attributes.Value, 42.5);

            Assert.True(StatusCode.IsGood(created));
            Assert.NotEqual(0u, subscriptionId);
            Assert.Equal(100, revisedPublishingInterval);
            Assert.True(StatusCode.IsGood(results[0].StatusCode));
            Assert.True(StatusCode.IsGood(written));
            Assert.True(delivered.WaitOne(5000), "no change delivered: " + string.Join(",", changes));
            // Deletes the item so later writes by other tests no longer reach this callback.
            server.InternalClient.DeleteDataMonitoredItems(context, new List<uint> { results[0].MonitoredItemId });
            server.CloseSession(new RequestHeader { AuthenticationToken = token }, true);
        }

        [Fact]
        public void SessionThatTimesOutIsClosedAndItsTokenRefused()
        {
            var closing = new ManualResetEvent(false);
            SessionEventHandler handler = (session, reason) =>
            {
                if (session.SessionName == "Timeout") closing.Set();
            };
            server.SessionManager.SessionClosing += handler;
            try
            {
                NodeId token;
                // The requested 1000 ms equals the MinSessionTimeout set in the fixture, so the
                // session can expire within the 5 s wait below.
                fixture.CreateSession("Timeout", 1000, out token);
                fixture.ActivateSession(token);

                // The timeouts are checked every second.
                Assert.True(closing.WaitOne(5000), "timed-out session not closed");
                uint subscriptionId, revisedLifetimeCount, revisedMaxKeepAliveCount;
                double revisedPublishingInterval;
                // Once the session has timed out, its token is refused. The call throws
                // StatusException with BadSessionIdInvalid rather than returning a bad result.
                var refused = Assert.Throws<StatusException>(() => server.CreateSubscription(new RequestHeader { AuthenticationToken = token }, 100, 100, 10, 0, true, 0,
                    out subscriptionId, out revisedPublishingInterval, out revisedLifetimeCount, out revisedMaxKeepAliveCount));
                Assert.Equal(StatusCodes.BadSessionIdInvalid, refused.StatusCode.Code);
            }
            finally
            {
                server.SessionManager.SessionClosing -= handler;
            }
        }

        [Fact]
        public void PublishedMessagesAreRepublishedUntilAcknowledged()
        {
            NodeId token;
            uint subscriptionId;
            // Uses ClientHandle 7 so the notification can be matched to this item in the second
            // publish.
            var item = MonitorWrittenValue("Publish", new MonitoringParameters { ClientHandle = 7, SamplingInterval = 100, QueueSize = 5, DiscardOldest = true }, out token, out subscriptionId);
            Assert.True(StatusCode.IsGood(item.StatusCode));

            // Acknowledges nothing. The returned message stays in the server's retransmission
            // queue until it is acknowledged.
            var first = Publish(token);
            NotificationMessage republished, notAvailable;
            // Republish before any acknowledgement must return the very same NotificationMessage
            // object, as the Assert.Same below checks.
            server.Republish(new RequestHeader { AuthenticationToken = token }, subscriptionId, first.NotificationMessage.SequenceNumber, out republished);
            server.InternalClient.WriteAttribute(server.DefaultRequestContext, fixture.WrittenValueId, Attributes.Value, -3.25);
            // Acknowledges the first message and, in the same request, collects the change to
            // -3.25. second.Results[0] is the result of that acknowledgement.
            var second = Publish(token, new SubscriptionAcknowledgement { SubscriptionId = subscriptionId, SequenceNumber = first.NotificationMessage.SequenceNumber });
            // ServiceResult is read here, so the refusal comes back as a result and not as an
            // exception.
            var afterAcknowledge = server.Republish(new RequestHeader { AuthenticationToken = token }, subscriptionId, first.NotificationMessage.SequenceNumber, out notAvailable).ServiceResult;

            Assert.Equal(subscriptionId, first.SubscriptionId);
            Assert.Contains(first.NotificationMessage.SequenceNumber, first.AvailableSequenceNumbers);
            Assert.Same(first.NotificationMessage, republished);
            Assert.True(StatusCode.IsGood(second.Results[0]));
            // With nothing published in between, the sequence numbers are consecutive. For
            // example, first message 1 gives second message 2.
            Assert.Equal(first.NotificationMessage.SequenceNumber + 1, second.NotificationMessage.SequenceNumber);
            var change = ((DataChangeNotification)second.NotificationMessage.NotificationData[0].Body).MonitoredItems.Single();
            Assert.Equal(7u, change.ClientHandle);
            Assert.Equal(-3.25, change.Value.Value);
            // Acknowledging removes the first message, so it is no longer available, and Republish
            // of it gives BadMessageNotAvailable.
            Assert.DoesNotContain(first.NotificationMessage.SequenceNumber, second.AvailableSequenceNumbers);
            Assert.Equal(StatusCodes.BadMessageNotAvailable, afterAcknowledge.Code);
            server.CloseSession(new RequestHeader { AuthenticationToken = token }, true);
        }

        [Fact]
        public void AggregateItemReportsTheAverageOfItsInterval()
        {
            NodeId token;
            uint subscriptionId;
            // Average over 1000 ms processing intervals counted from now, sampled every 100 ms.
            var item = MonitorWrittenValue("Aggregate", new MonitoringParameters
            {
                ClientHandle = 9, SamplingInterval = 100, QueueSize = 10,
                Filter = new ExtensionObject(new AggregateFilter { AggregateType = ObjectIds.AggregateFunction_Average, ProcessingInterval = 1000, StartTime = DateTime.UtcNow })
            }, out token, out subscriptionId);
            Assert.True(StatusCode.IsGood(item.StatusCode));

            // Each publish acknowledges only the previous response's message, so the
            // retransmission queue stays short across the repeated calls.
            var acknowledgements = new List<SubscriptionAcknowledgement>();
            var results = new List<DataValue>();
            // Each evaluation publishes once, replaces the acknowledgement list, and adds that
            // response's data values to results. It reports true once any collected value equals
            // the wanted average, or, with null, once any value exists at all. results keeps
            // growing across calls, so values from earlier calls still count.
            Func<double?, bool> reported = average => OPCServerProgramTests.waitFor(() =>
            {
                var response = Publish(token, acknowledgements.ToArray());
                acknowledgements = new List<SubscriptionAcknowledgement> { new SubscriptionAcknowledgement { SubscriptionId = response.SubscriptionId, SequenceNumber = response.NotificationMessage.SequenceNumber } };
                results.AddRange(response.NotificationMessage.NotificationData.Select(x => x.Body).OfType<DataChangeNotification>().SelectMany(x => x.MonitoredItems).Select(x => x.Value));
                return results.Any(x => average == null || Equals(x.Value, average));
            });

            // The value at the start comes raw; the result of the interval of 1.5 comes when that interval has ended, and both
            // values are written early in the next one.
            Assert.True(reported(null), "no initial value");
            server.InternalClient.WriteAttribute(server.DefaultRequestContext, fixture.WrittenValueId, Attributes.Value, 1.5);
            // Only 1.5 was written in its interval, so that interval's average is 1.5.
            Assert.True(reported(1.5), "no interval result: " + string.Join(",", results));
            server.InternalClient.WriteAttribute(server.DefaultRequestContext, fixture.WrittenValueId, Attributes.Value, 2.0);
            // The pause lets the 100 ms sampling see 2.0 before 4.0 replaces it. Both values then
            // count in one interval: (2.0 + 4.0) / 2 = 3.0.
            Thread.Sleep(300);
            server.InternalClient.WriteAttribute(server.DefaultRequestContext, fixture.WrittenValueId, Attributes.Value, 4.0);

            Assert.True(reported(3.0), "no average: " + string.Join(",", results));
            // The server's default configuration: an interval held by Good values only is Good.
            Assert.True(StatusCode.IsGood(results.First(x => Equals(x.Value, 3.0)).StatusCode));
            // Closes the first session before the second part, which creates a new session and
            // overwrites token and subscriptionId.
            server.CloseSession(new RequestHeader { AuthenticationToken = token }, true);

            // Without a start time the filter starts at DateTime.MinValue: the item starts in the current interval and
            // tells so.
            var fromMinValue = MonitorWrittenValue("AggregateFromMinValue", new MonitoringParameters
            {
                ClientHandle = 10, SamplingInterval = 100, QueueSize = 10,
                Filter = new ExtensionObject(new AggregateFilter { AggregateType = ObjectIds.AggregateFunction_Average, ProcessingInterval = 1000 })
            }, out token, out subscriptionId);
            // The revised filter values come back in the create result's FilterResult as an
            // AggregateFilterResult.
            var revised = (AggregateFilterResult)fromMinValue.FilterResult.Body;
            Assert.Equal(1000, revised.RevisedProcessingInterval);
            // The revised start is the beginning of the current 1000 ms interval, so it lies no
            // more than one second before now.
            Assert.InRange(DateTime.UtcNow - revised.RevisedStartTime, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            server.CloseSession(new RequestHeader { AuthenticationToken = token }, true);
        }

        [Fact]
        public void MethodCallsTakeTheirDeclaredInputArguments()
        {
            NodeId token;
            uint subscriptionId;
            // ClientHandle 31 is the value GetMonitoredItems must report for this subscription.
            MonitorWrittenValue("Methods", new MonitoringParameters { ClientHandle = 31, SamplingInterval = 100, QueueSize = 1 }, out token, out subscriptionId);

            // i=2253: Server, i=11492: its GetMonitoredItems method.
            var monitoredItems = Call(token, ObjectIds.Server, new NodeId(11492u, 0), new Variant(subscriptionId));
            // SetTraceLevel is called with no input arguments, so the call fails at the operation
            // level with BadArgumentsMissing. Send itself only asserts the service-level result.
            var noArguments = Call(token, new NodeId("Server.Trace", 1), new NodeId("Server.Trace.SetTraceLevel", 1));

            Assert.True(StatusCode.IsGood(monitoredItems.StatusCode), monitoredItems.StatusCode.ToString());
            // The second output argument holds the client handles, here the single item's 31.
            Assert.Equal(new uint[] { 31 }, monitoredItems.OutputArguments[1].Value);
            Assert.Equal(StatusCodes.BadArgumentsMissing, noArguments.StatusCode.Code);
            server.CloseSession(new RequestHeader { AuthenticationToken = token }, true);
        }

        [Fact]
        public void NodesAreCreatedWithTheirMasksAndTheReferencesOfTheirType()
        {
            var context = server.DefaultRequestContext;
            var manager = server.CoreNodeManager;
            NodeId maskedId;
            // SpecifiedAttributes names only the two masks, and the values given here are read
            // back unchanged below.
            var added = manager.AddNode(context, new AddNodeSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder,
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                RequestedNodeId = new NodeId("UaServerTests.Masked", 1),
                BrowseName = new QualifiedName("Masked", 1),
                TypeDefinitionId = ObjectTypeIds.BaseObjectType,
                Attributes = new ObjectAttributes { SpecifiedAttributes = (uint)(NodeAttributesMask.WriteMask | NodeAttributesMask.UserWriteMask), WriteMask = 4, UserWriteMask = 64 }
            }, out maskedId);

            // A type whose two declarations reference each other: each instance's children do the same.
            var typeId = new NodeId("UaServerTests.LinkedType", 1);
            manager.CreateObjectTypeNode(context, new CreateObjectTypeSettings { SuperTypeId = ObjectTypeIds.BaseObjectType, RequestedNodeId = typeId, BrowseName = new QualifiedName("LinkedType", 1) });
            // Both children are Mandatory components of the type, so every instance gets its own
            // copies of them.
            foreach (var name in new[] { "Source", "Target" })
            {
                manager.CreateObject(context, new CreateObjectSettings
                {
                    ParentNodeId = typeId, ReferenceTypeId = ReferenceTypeIds.HasComponent, RequestedNodeId = new NodeId("UaServerTests.LinkedType." + name, 1),
                    BrowseName = new QualifiedName(name, 1), TypeDefinitionId = ObjectTypeIds.BaseObjectType, ModellingRuleId = ObjectIds.ModellingRule_Mandatory
                });
            }
            // A HasDescription reference from the type's Source declaration to its Target
            // declaration.
            manager.AddReference(context, new NodeId("UaServerTests.LinkedType.Source", 1), ReferenceTypeIds.HasDescription, false, new NodeId("UaServerTests.LinkedType.Target", 1));
            var instance = manager.CreateObject(context, new CreateObjectSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder, ReferenceTypeId = ReferenceTypeIds.Organizes, RequestedNodeId = new NodeId("UaServerTests.Linked", 1),
                BrowseName = new QualifiedName("Linked", 1), TypeDefinitionId = typeId
            });
            // The instance's own children are found by browse name under HasComponent.
            var source = manager.FindInMemoryNode(instance.NodeId, ReferenceTypeIds.HasComponent, false, new QualifiedName("Source", 1));
            var target = manager.FindInMemoryNode(instance.NodeId, ReferenceTypeIds.HasComponent, false, new QualifiedName("Target", 1));

            Assert.True(StatusCode.IsGood(added));
            Assert.Equal(4u, server.InternalClient.ReadAttribute<uint>(context, maskedId, Attributes.WriteMask));
            Assert.Equal(64u, server.InternalClient.ReadAttribute<uint>(context, maskedId, Attributes.UserWriteMask));
            var described = server.InternalClient.Browse(context, null, new BrowseDescription
            {
                NodeId = source.NodeId, BrowseDirection = BrowseDirection.Forward, ReferenceTypeId = ReferenceTypeIds.HasDescription, IncludeSubtypes = true, ResultMask = 63
            });
            // The instance's Source must point at the instance's Target, not at the type's Target.
            // This shows the reference is copied onto the new children.
            Assert.Equal(new[] { (ExpandedNodeId)target.NodeId }, described.Select(r => r.NodeId));
        }

        [Fact]
        public void InternalClientItemsAfterAFailedOneAreCreatedModifiedAndSwitched()
        {
            var context = server.DefaultRequestContext;
            var delivered = new ManualResetEvent(false);
            // A callback that does nothing, for the item on the missing node, which never delivers
            // anything.
            InternalClientDataChangeEventHandler ignore = (ctx, handle, change, data) => { };

            // An item on a missing node comes first; the calls must not wait for it.
            var created = Completed(() => server.InternalClient.CreateDataMonitoredItems(context, new List<InternalClientFullDataMonitoredItem>
            {
                new InternalClientFullDataMonitoredItem { NodeId = new NodeId("UaServerTests.Missing", 1), AttributeId = Attributes.Value, QueueSize = 1, Callback = ignore },
                new InternalClientFullDataMonitoredItem
                {
                    NodeId = fixture.WrittenValueId, AttributeId = Attributes.Value, QueueSize = 1,
                    Callback = (ctx, handle, change, data) => { if (Equals(change.Value.Value, 7.5)) delivered.Set(); }
                }
            }));
            // The fast item also monitors the shared variable. It exists here only so
            // SetMonitoringMode has a second valid id.
            var fast = server.InternalClient.CreateDataMonitoredItems(context, new List<InternalClientFastDataMonitoredItem>
            {
                new InternalClientFastDataMonitoredItem { NodeId = fixture.WrittenValueId, AttributeId = Attributes.Value, Callback = (ctx, handle, value, doNotBlock) => { } }
            });
            server.InternalClient.WriteAttribute(context, fixture.WrittenValueId, Attributes.Value, 7.5);
            // uint.MaxValue is no item's id. The first entry must fail with
            // BadMonitoredItemIdInvalid while the second is still modified, revising its queue
            // size to 2.
            var modified = Completed(() => server.InternalClient.ModifyDataMonitoredItems(context, new List<MonitoredItemModifyRequest>
            {
                new MonitoredItemModifyRequest { MonitoredItemId = uint.MaxValue, RequestedParameters = new MonitoringParameters { QueueSize = 2 } },
                new MonitoredItemModifyRequest { MonitoredItemId = created[1].MonitoredItemId, RequestedParameters = new MonitoringParameters { QueueSize = 2 } }
            }));
            // The invalid id comes first again. The results must keep request order: Bad for it,
            // then Good for the fast item and the full item.
            var switched = Completed(() => server.InternalClient.SetMonitoringMode(context, MonitoringMode.Disabled, new List<uint> { uint.MaxValue, fast[0].MonitoredItemId, created[1].MonitoredItemId }));

            Assert.True(StatusCode.IsBad(created[0].StatusCode));
            Assert.True(StatusCode.IsGood(created[1].StatusCode));
            Assert.True(delivered.WaitOne(5000), "no change delivered to the second item");
            Assert.Equal(StatusCodes.BadMonitoredItemIdInvalid, modified[0].StatusCode.Code);
            Assert.Equal(2u, modified[1].RevisedQueueSize);
            Assert.Equal(new[] { StatusCodes.BadMonitoredItemIdInvalid, StatusCodes.Good, StatusCodes.Good }, switched.Select(x => x.Code));
            // Only the two items that were created are deleted. The missing-node item got a Bad
            // status and has no id to delete.
            server.InternalClient.DeleteDataMonitoredItems(context, new List<uint> { fast[0].MonitoredItemId, created[1].MonitoredItemId });
        }

        /// <summary>
        /// Runs the call on the thread pool and waits up to 10 s. If the call throws, task.Result
        /// rethrows its exception wrapped in an AggregateException.
        /// </summary>
        private static T Completed<T>(Func<T> call)
        {
            var task = System.Threading.Tasks.Task.Run(call);
            Assert.True(task.Wait(10000), "call did not complete");
            return task.Result;
        }

        /// <summary>
        /// A new session's subscription (publishing interval 100 ms) with one item on the written value.
        /// </summary>
        private MonitoredItemCreateResult MonitorWrittenValue(string sessionName, MonitoringParameters parameters, out NodeId token, out uint subscriptionId)
        {
            // Each call opens a new session with a 60 s timeout and leaves it open, so callers
            // close it themselves with the returned token.
            fixture.CreateSession(sessionName, 60000, out token);
            fixture.ActivateSession(token);
            uint revisedLifetimeCount, revisedMaxKeepAliveCount;
            double revisedPublishingInterval;
            server.CreateSubscription(new RequestHeader { AuthenticationToken = token }, 100, 100, 10, 0, true, 0,
                out subscriptionId, out revisedPublishingInterval, out revisedLifetimeCount, out revisedMaxKeepAliveCount);
            // Unlike CreateSubscription above, the monitored item is created through Send, so the
            // request passes through endpoint scheduling. Only the first item's result is
            // returned.
            return fixture.Send<CreateMonitoredItemsResponse>(new CreateMonitoredItemsRequest
            {
                RequestHeader = new RequestHeader { AuthenticationToken = token },
                SubscriptionId = subscriptionId,
                TimestampsToReturn = TimestampsToReturn.Both,
                ItemsToCreate = new List<MonitoredItemCreateRequest>
                {
                    new MonitoredItemCreateRequest
                    {
                        ItemToMonitor = new ReadValueId { NodeId = fixture.WrittenValueId, AttributeId = Attributes.Value },
                        MonitoringMode = MonitoringMode.Reporting,
                        RequestedParameters = parameters
                    }
                }
            }).Results[0];
        }

        /// <summary>
        /// Sends one method call in its own request and returns its result. Send asserts only the
        /// service result, so the caller checks the operation status.
        /// </summary>
        private CallMethodResult Call(NodeId token, NodeId objectId, NodeId methodId, params Variant[] inputArguments)
        {
            return fixture.Send<CallResponse>(new CallRequest
            {
                RequestHeader = new RequestHeader { AuthenticationToken = token },
                MethodsToCall = new List<CallMethodRequest> { new CallMethodRequest { ObjectId = objectId, MethodId = methodId, InputArguments = new VariantCollection(inputArguments) } }
            }).Results[0];
        }

        /// <summary>
        /// With no acknowledgements passed, the request carries an empty list. Send waits for the
        /// response, up to its 10 s limit.
        /// </summary>
        private PublishResponse Publish(NodeId token, params SubscriptionAcknowledgement[] acknowledgements)
        {
            return fixture.Send<PublishResponse>(new PublishRequest
            {
                RequestHeader = new RequestHeader { AuthenticationToken = token },
                SubscriptionAcknowledgements = acknowledgements.ToList()
            });
        }
    }
}
