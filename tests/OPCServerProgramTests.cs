/*
 * Runs the whole server in the test process, joined as in service mode, and talks to it as a CVM
 * backend over TCP and as the tray program over WCF. The class fixture stores settings with free
 * loopback ports, builds the flight recorder, tray server and OPCServer, runs the blocking start
 * on a background thread and waits for IsRunning. xUnit shares that one fixture among the tests of
 * OPCServerProgramTests. Private members of Program, UAClientInterface and frmMain are reached by
 * reflection to read value caches, route log events and invoke menu handlers. OPCServerFormTests
 * builds a server of its own from newly stored settings.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using log4net;
using NormeTra.UaBase;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes;
using NorsaVex.OPCServer.OPCBackendCommunicationLib;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.OPCUtils;
using NorsaVex.OPCServer.TCPLib;
using NorsaVex.OPCServer.TrayCommunicationLib;
using NorsaVex.OPCServer.UAInterface;
using Xunit;
using Program = NorsaVex.OPCServer.OPCServer.Program;
using Server = NorsaVex.OPCServer.OPCServer.OPCServer;
using TrayCommServer = NorsaVex.OPCServer.OPCServer.OPCServerTrayCommServer;
using FrmMain = NorsaVex.OPCServer.OPCServer.frmMain;

namespace NorsaVex.OPCServer.Tests
{
    /// <summary>
    /// The program's parts joined as Program.Main joins them in service mode (the only mode under Mono): settings
    /// from OPCServerConfiguration, the flight recorder, the tray channel, then OPCServer.start, which blocks until the UA server stops.
    /// </summary>
    public sealed class OPCServerProgramFixture : IDisposable
    {
        /// <summary>
        /// start blocks until the UA server stops, so it runs on this thread. Dispose joins the
        /// thread after ending start.
        /// </summary>
        private readonly Thread serverThread;

        public OPCServerProgramFixture()
        {
            IPEndPoint cvmEndPoint;
            // storeSettings returns the settings read back from the registry, so the server starts
            // from what was stored.
            OPCServerSettings settings = OPCServerProgramTests.storeSettings(out cvmEndPoint);
            CvmEndPoint = cvmEndPoint;
            // Program's static recorder and OpcServer are set the way Main sets them. The tests
            // reach the server through Program.OpcServer.
            Program.recorder = new FlightRecorder(OPCSERVER_DEFINITIONS.BLACKBOX_NUM_QUEUED_LOGENTRIES);
            TrayCommServer = new TrayCommServer(settings.OPCServerControlSettings.BindingUrl);
            BindingUrl = settings.OPCServerControlSettings.BindingUrl;
            Program.OpcServer = new Server(settings, false, false);
            TrayCommServer.start();
            // A background thread, so a start that never returns cannot keep the test process
            // alive.
            serverThread = new Thread(Program.OpcServer.start) { IsBackground = true };
            serverThread.Start();
            // waitFor polls for up to ten seconds.
            Assert.True(OPCServerProgramTests.waitFor(() => Program.OpcServer.IsRunning), "server not running");
        }

        public IPEndPoint CvmEndPoint { get; }
        public string BindingUrl { get; }
        public TrayCommServer TrayCommServer { get; }

        public void Dispose()
        {
            // Ends the blocking start as the service stop does; Program then calls stop on both.
            Program.OpcServer.ClientInterface.stop();
            // The join is bounded, and both stops run whether or not the thread has ended.
            serverThread.Join(10000);
            Program.OpcServer.stop();
            TrayCommServer.stop();
        }
    }

    public class OPCServerProgramTests : IClassFixture<OPCServerProgramFixture>
    {
        /// <summary>
        /// Milliseconds. Used as the CVM stream's read timeout and as waitFor's limit.
        /// </summary>
        private const int TIMEOUT = 10000;
        private readonly OPCServerProgramFixture fixture;

        public OPCServerProgramTests(OPCServerProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CvmPlantIsAckedItsValuesTakenAndItsDisconnectionMarked()
        {
            UAPlantDescriptor descriptor;
            using (TcpClient cvm = new TcpClient())
            {
                cvm.Connect(fixture.CvmEndPoint);
                NetworkStream stream = cvm.GetStream();
                stream.ReadTimeout = TIMEOUT;

                // The positive ack shows the address space of plant 7001 was accepted.
                send(stream, OPCCodec.MESSAGETYPE.ADDRESSSPACE, plant("CvmPlant", 7001).ToBytes());
                Assert.Equal(OPCCodec.ACKFLAG.ACK_POSITIVE, readAck(stream, OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE));
                // Exactly one descriptor carries this plant name, even though the fixture server
                // is shared with other tests.
                descriptor = Assert.Single(Program.OpcServer.ClientInterface.getPlantDescriptors(), x => x.PlantName == "CvmPlant");
                Assert.True(descriptor.Connected);
                Assert.Equal(cvm.Client.LocalEndPoint, descriptor.RemoteEndPoint);

                OPCExportDynamicsTransferContainer values = new OPCExportDynamicsTransferContainer { StructureId = 7001 };
                values.SampleValues.Add(new OPCSampleValue { Id = 40, Value = 3.5, Quality = OPCQuality.Good, Timestamp = DateTime.Now });
                send(stream, OPCCodec.MESSAGETYPE.DYNAMICDATA, values.ToBytes());
                // The caches are keyed first by the plant's StructureId (7001) and then by node
                // Id. 40 is the measurement Id set by plant.
                ConcurrentDictionary<uint, DataValue> valueCache = serverManager().NodeMng.ValueCaches[7001];
                // No ack follows a values message, so the test polls until the cached value equals
                // 3.5.
                Assert.True(waitFor(() => Equals(3.5, valueCache[40].Value)), "value not taken");

                // A taken value message is not acked, so the next ack is the one of the bad address space.
                send(stream, OPCCodec.MESSAGETYPE.ADDRESSSPACE, Encoding.UTF8.GetBytes("no plant"));
                // UTF-8 text is not a plant, so the address space is refused with a negative ack.
                Assert.Equal(OPCCodec.ACKFLAG.ACK_NEGATIVE, readAck(stream, OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE));
                // The refused message does not disconnect the plant already registered.
                Assert.True(descriptor.Connected);
            }
            // Disposing the client closes the connection, and the server marks the plant as not
            // connected a little later, so the test polls.
            Assert.True(waitFor(() => !descriptor.Connected), "plant still connected");
        }

        [Fact]
        public void TrayClientGetsStatusLogEventsAndBroadcasts()
        {
            TrayCallbacks callbacks = new TrayCallbacks();
            // The tray service listens at the control binding URL followed by /TrayCommService.
            DuplexChannelFactory<ITrayCommService> factory = new DuplexChannelFactory<ITrayCommService>(new InstanceContext(callbacks), new NetTcpBinding(), new EndpointAddress(fixture.BindingUrl + "/TrayCommService"));
            ITrayCommService channel = factory.CreateChannel();
            // Program's OnAppendedToLog (hooked for /showLiveMessages) hands each log event to its tray server.
            typeof(Program).GetField("trayCommServer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, fixture.TrayCommServer);
            // A delegate to Program's private static handler, so it can be added to the recorder
            // and removed again in finally.
            FlightRecorder.delegateForAppend onAppendedToLog = (FlightRecorder.delegateForAppend)Delegate.CreateDelegate(typeof(FlightRecorder.delegateForAppend), typeof(Program).GetMethod("OnAppendedToLog", BindingFlags.NonPublic | BindingFlags.Static));
            try
            {
                // Registers this client's callback channel with the tray server.
                channel.connect();
                Assert.True(channel.IsWorking());

                using (TcpClient cvm = new TcpClient())
                {
                    cvm.Connect(fixture.CvmEndPoint);
                    NetworkStream stream = cvm.GetStream();
                    stream.ReadTimeout = TIMEOUT;
                    send(stream, OPCCodec.MESSAGETYPE.ADDRESSSPACE, plant("TrayPlant", 7002).ToBytes());
                    Assert.Equal(OPCCodec.ACKFLAG.ACK_POSITIVE, readAck(stream, OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE));
                    // Creates a session so that the status holds at least one session entry.
                    createSession("TraySession");

                    TrayComOPCServerStatus status = channel.getOPCServerStatus();

                    Assert.NotEmpty(status.ClientEndPointStatus);
                    // storeSettings enabled only loopback UA endpoints, so every client endpoint
                    // URL starts with 127.0.0.1.
                    Assert.All(status.ClientEndPointStatus, x => Assert.StartsWith("opc.tcp://127.0.0.1:", x.LocalUrl));
                    TrayCommBackendConnectionStatus backend = Assert.Single(status.BackendEndPointStatus, x => x.Plantname == "TrayPlant");
                    Assert.Equal("tcp://" + cvm.Client.LocalEndPoint, backend.RemoteUrl);
                    Assert.Equal("Connected", backend.Status);
                    // Only the loopback CVM endpoint is in use, so exactly one backend endpoint is
                    // configured.
                    TrayCommEndPoint configured = Assert.Single(status.ConfiguredBackendEndPoints);
                    Assert.Equal("tcp://" + fixture.CvmEndPoint, configured.LocalUrl);
                    Assert.Equal("Listening", configured.Status);
                    Assert.Contains(status.SessionStatus, x => x.SessionName == "TraySession");
                }

                Assert.Contains(channel.getLogEvents(), x => x.Message == "backend communication has been started successfully");

                // Once this hook is attached, each log4net event goes through the recorder to
                // OnAppendedToLog, then to the tray server, then to callbacks.
                Program.recorder.OnAppendedToLog += onAppendedToLog;
                LogManager.GetLogger("OPCServerProgramTests").Warn("live message to the tray");
                Assert.True(waitFor(() => callbacks.LogEvents.Any(x => x.Message == "live message to the tray")), "no log event broadcast");
                // The broadcast carries log4net's level name, here WARN.
                Assert.Equal("WARN", callbacks.LogEvents.First(x => x.Message == "live message to the tray").Level);
            }
            finally
            {
                // Unhooked so that later log lines are not sent to this aborted channel.
                Program.recorder.OnAppendedToLog -= onAppendedToLog;
                // A duplex client's Close times out under Mono.
                ((IClientChannel)channel).Abort();
                factory.Abort();
            }
        }

        /// <summary>
        /// With UseSynchronizationContext false, WCF calls back on its own threads. Multiple lets
        /// calls overlap, hence the ConcurrentQueue.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class TrayCallbacks : ITrayCommCallbacks
        {
            public ConcurrentQueue<TrayCommLogEvent> LogEvents { get; } = new ConcurrentQueue<TrayCommLogEvent>();

            public void OnLogEvent(TrayCommLogEvent logEvent)
            {
                LogEvents.Enqueue(logEvent);
            }

            public void OnCheckCallback() { }
        }

        /// <summary>
        /// Stores the settings Program restores, on this machine's loopback only, with a free CVM port and tray port.
        /// </summary>
        internal static OPCServerSettings storeSettings(out IPEndPoint cvmEndPoint)
        {
            OPCServerConfigurationManager manager = new OPCServerConfigurationManager();
            manager.deleteAllConfigurationSettings();
            OPCServerSettings settings = manager.initDefaultConfigurationSettings(true);
            int cvmPort = freePort();
            // Every CVM endpoint gets the same port, and only the loopback one is used.
            settings.CVMEndPointSettings.ForEach(x => { x.IsUsed = IPAddress.Loopback.Equals(x.IPAddress); x.Port = cvmPort; });
            settings.UAEndPointSettings.ForEach(x => x.IsUsed = IPAddress.Loopback.Equals(x.IPAddress));
            // The tray binding URL gets another free port.
            settings.OPCServerControlSettings.BindingUrl = "net.tcp://localhost:" + freePort();
            Assert.True(manager.storeConfigurationSettings(settings, OPCServerConfigurationManager.SETTINGS_GROUP.ALL));
            manager.storeInstallationSettings(manager.initDefaultInstallationSettings());
            cvmEndPoint = new IPEndPoint(IPAddress.Loopback, cvmPort);
            // Returns the settings as the registry gives them back, not the object just stored.
            return manager.restoreAllSettings();
        }

        /// <summary>
        /// Checks the condition every 20 milliseconds. Returns false once TIMEOUT has passed, so
        /// the caller can fail with a message.
        /// </summary>
        internal static bool waitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddMilliseconds(TIMEOUT);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static int freePort()
        {
            // Port 0 lets the system pick a free port, which is read and then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Builds the chain plant (1), group (10), machine (30), channel (20), measurement (40),
        /// without a machine-state level. Each alarm Id is its node's Id plus one.
        /// </summary>
        private static OPCExportPlantNode plant(string name, ulong structureId)
        {
            OPCExportChannelNode channel = new OPCExportChannelNode { Id = 20, Caption = "C1", AlarmNode = new OPCAlarmNode { Id = 21 } };
            channel.Children.Add(new OPCExportMeasurementNode { Id = 40, Caption = "Meas", AlarmNode = new OPCAlarmNode { Id = 41 }, SystemAlarmNode = new OPCSystemAlarmNode { Id = 42 } });
            OPCExportMachineNode machine = new OPCExportMachineNode { Id = 30, Caption = "M1", AlarmNode = new OPCAlarmNode { Id = 31 } };
            machine.Children.Add(channel);
            OPCExportMachineGroupNode group = new OPCExportMachineGroupNode { Id = 10, Caption = "G1", AlarmNode = new OPCAlarmNode { Id = 11 } };
            group.Children.Add(machine);
            OPCExportPlantNode plant = new OPCExportPlantNode { Id = 1, Caption = name, StructureId = structureId, AlarmNode = new OPCAlarmNode { Id = 2 } };
            plant.Children.Add(group);
            return plant;
        }

        private static void send(NetworkStream stream, OPCCodec.MESSAGETYPE messageType, byte[] payload)
        {
            byte[] message = OPCCodec.encode(messageType, payload);
            stream.Write(message, 0, message.Length);
        }

        private static OPCCodec.ACKFLAG readAck(NetworkStream stream, OPCCodec.MESSAGETYPE expectedType)
        {
            OPCCodec.MESSAGETYPE messageType;
            // decode reads one frame. Assert.Single requires the payload to be exactly one byte,
            // the ack flag.
            byte[] payload = OPCCodec.decode(stream, out messageType);
            Assert.Equal(expectedType, messageType);
            return (OPCCodec.ACKFLAG)Assert.Single(payload);
        }

        private static UAServerManager serverManager()
        {
            // Reads UAClientInterface's private serverManager field from the running server's
            // client interface.
            return (UAServerManager)typeof(UAClientInterface).GetField("serverManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program.OpcServer.ClientInterface);
        }

        /// <summary>
        /// An in-process UA client's CreateSession (the stand-in has no network transport).
        /// </summary>
        private static void createSession(string sessionName)
        {
            UAServerManager server = serverManager();
            // Sets a current secure channel on the first endpoint with binary encoding, for
            // CreateSession to use.
            SecureChannelContext.Current = new SecureChannelContext("1", server.Application.Endpoints[0], MessageEncoding.Binary);
            NodeId sessionId, authenticationToken;
            double revisedTimeout;
            byte[] serverNonce, serverCertificate;
            EndpointDescriptionCollection endpoints;
            SignedSoftwareCertificateCollection softwareCertificates;
            SignatureData signature;
            uint maxRequestSize;
            // Passes a 32-byte client nonce, no server URI and no client certificate, a 60000 ms
            // session timeout and 0 as the maximum response size.
            ResponseHeader header = server.CreateSession(new RequestHeader(), new ApplicationDescription { ApplicationUri = "urn:localhost:OPCServerProgramTests" }, null,
                server.Application.Endpoints[0].EndpointUrl, sessionName, new byte[32], null, 60000, 0,
                out sessionId, out authenticationToken, out revisedTimeout, out serverNonce, out serverCertificate, out endpoints, out softwareCertificates, out signature, out maxRequestSize);
            Assert.True(StatusCode.IsGood(header.ServiceResult));
        }
    }

    /// <summary>
    /// The tray form's menu handlers (the form /runAsApp shows on Windows) on a server of their own.
    /// </summary>
    public class OPCServerFormTests
    {
        [Fact]
        public void MenuHandlersStartAndStopTheServer()
        {
            IPEndPoint cvmEndPoint;
            // storeSettings deletes and rewrites the stored settings with fresh ports, and this
            // test's server starts from them.
            Program.OpcServer = new Server(OPCServerProgramTests.storeSettings(out cvmEndPoint), false, false);
            using (FrmMain form = new FrmMain(Program.OpcServer, false))
            {
                form.Show();
                // Under Mono start blocks until the UA server stops (service mode), so the handler runs on its own thread.
                Thread starter = new Thread(() => click(form, "startOPCServerToolStripMenuItem_Click")) { IsBackground = true };
                starter.Start();
                Assert.True(OPCServerProgramTests.waitFor(() => Program.OpcServer.IsRunning), "server not started");
                // After start, the CVM endpoint from the settings is listening.
                Assert.True(TCPServersManager.Instance.IsListening(cvmEndPoint));

                // The service stop ends the blocking start; the stop handler then takes the server down.
                Program.OpcServer.ClientInterface.stop();
                // The start handler's thread ends once start has returned.
                Assert.True(starter.Join(10000));
                click(form, "stopOPCServerToolStripMenuItem_Click");

                // After the stop handler, the server is not running, its client interface is gone
                // and its CVM listener is closed.
                Assert.False(Program.OpcServer.IsRunning);
                Assert.Null(Program.OpcServer.ClientInterface);
                Assert.False(TCPServersManager.Instance.IsListening(cvmEndPoint));
            }
        }

        private static void click(FrmMain form, string handler)
        {
            // Calls the private handler by name, with the form as sender and EventArgs.Empty.
            typeof(FrmMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
        }
    }
}
