/*
 * Tests the OPC UA server side of the program by driving one UAClientInterface through the calls
 * the program makes. A shared fixture stores default settings limited to loopback endpoints with
 * empty certificate stores. It starts the interface on its own thread and reaches its private
 * server manager through reflection. Each test then feeds serialized plant address spaces and
 * value containers to the interface. It checks the result by browsing and reading the server's
 * nodes through its internal client, with no network session. Because all tests share the one
 * running server, each uses its own plant caption, structure id and loopback port so their plants
 * do not collide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.UAInterface;
using Xunit;
using SETTINGS_GROUP = NorsaVex.OPCServer.OPCServerConfiguration.OPCServerConfigurationManager.SETTINGS_GROUP;
using ObjectTypes = NorsaVex.OPCServer.UAInterface.ObjectTypes;

namespace NorsaVex.OPCServer.Tests
{
    /// <summary>
    /// The UA side of the program (UAInterface) as the program joins it: one UAClientInterface started from settings stored through
    /// OPCServerConfiguration, fed with address spaces and values as the CVM sends them (bytes of the DataTransfer library).
    /// </summary>
    public class UAInterfaceTests : IClassFixture<UAInterfaceTests.StartedClientInterface>
    {
        /// <summary>
        /// Every loopback endpoint is set to this port, and the endpoint test builds its expected
        /// URL from it.
        /// </summary>
        private const int PORT = 48410;
        /// <summary>
        /// Milliseconds, used as the bound for waiting on start, for joining the start thread and
        /// for polling the session list.
        /// </summary>
        private const int TIMEOUT = 30000;

        /// <summary>
        /// The client interface of the class, started as the program starts it: on its own thread, since start() blocks
        /// in service mode (always under Mono) until the server stops.
        /// </summary>
        public sealed class StartedClientInterface : IDisposable
        {
            /// <summary>
            /// Settings are written and read back through this manager; they are deleted before the
            /// fixture stores its own and again on dispose.
            /// </summary>
            private readonly OPCServerConfigurationManager manager = new OPCServerConfigurationManager();
            /// <summary>
            /// A fresh folder per fixture holds the four certificate stores, so they start empty;
            /// with no application certificate the secured endpoints report bad status.
            /// </summary>
            private readonly string certificateFolder = Path.Combine(Path.GetTempPath(), "UAInterfaceTests-" + Guid.NewGuid().ToString("N"));
            private readonly Thread startThread;

            public UAClientInterface Client { get; private set; }
            public UAServerManager Server { get; private set; }
            /// <summary>
            /// Holds every running flag the start event reports, so the start test can check the
            /// whole sequence seen so far.
            /// </summary>
            public BlockingCollection<bool> Started { get; private set; }

            public StartedClientInterface()
            {
                // Clears stored settings left by an earlier run so that restoreAllSettings returns
                // only what this constructor stores.
                manager.deleteAllConfigurationSettings();
                OPCServerSettings defaults = manager.initDefaultConfigurationSettings(true);
                foreach (UAEndPointSettings endPoint in defaults.UAEndPointSettings)
                {
                    endPoint.IsUsed = IPAddress.IsLoopback(endPoint.IPAddress);
                    endPoint.Port = PORT;
                }
                // Empty certificate stores of its own: no application certificate, whatever the machine holds.
                defaults.UAApplicationCertificateStore.OpenSSLStorePath = Path.Combine(certificateFolder, "own");
                defaults.UATrustedCertificatesStore.OpenSSLStorePath = Path.Combine(certificateFolder, "trusted");
                defaults.UAIssuerCertificatesStore.OpenSSLStorePath = Path.Combine(certificateFolder, "issuers");
                defaults.UARejectedCertificatesStore.OpenSSLStorePath = Path.Combine(certificateFolder, "rejected");
                // Stops the fixture at once if the settings cannot be stored, rather than starting
                // a server from whatever was stored before.
                if (!manager.storeConfigurationSettings(defaults, SETTINGS_GROUP.ALL)) throw new InvalidOperationException("settings not stored");
                manager.storeInstallationSettings(manager.initDefaultInstallationSettings());

                // The interface is built from the restored settings, not from the defaults object,
                // so the test also covers the store and restore round trip.
                Client = new UAClientInterface(manager.restoreAllSettings(), true, true);
                Started = new BlockingCollection<bool>();
                // The handler is attached before the thread starts; attached later, the event
                // could fire unheard and TryTake would wait out the full timeout.
                Client.OnClientInterfaceStarted += (sender, running) => Started.Add(running);
                // A background thread, so a start() that never returns cannot keep the test
                // process alive.
                startThread = new Thread(() => Client.start()) { IsBackground = true };
                startThread.Start();
                bool first;
                // Waits for the first start report, then puts it back so that Started still holds
                // it for the start test.
                if (!Started.TryTake(out first, TIMEOUT)) throw new TimeoutException("client interface not started");
                Started.Add(first);
                // Reads the private serverManager field; the tests browse and read nodes through
                // it. If that field is renamed, GetField returns null and the fixture constructor
                // fails.
                Server = (UAServerManager)typeof(UAClientInterface).GetField("serverManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Client);
            }

            public void Dispose()
            {
                // stop() comes first so that the blocking start() can return and the bounded Join
                // can finish.
                Client.stop();
                startThread.Join(TIMEOUT);
                manager.deleteAllConfigurationSettings();
                // Deleting the certificate folder is best effort; an IOException is ignored so
                // dispose still completes.
                try { Directory.Delete(certificateFolder, true); } catch (IOException) { }
            }
        }

        private readonly StartedClientInterface fixture;
        private readonly UAClientInterface client;
        private readonly UAServerManager server;

        /// <summary>
        /// xUnit creates the fixture once and passes the same instance to every test in the class,
        /// so server state carries over from one test to the next.
        /// </summary>
        public UAInterfaceTests(StartedClientInterface fixture)
        {
            this.fixture = fixture;
            client = fixture.Client;
            server = fixture.Server;
        }

        [Fact]
        public void StartWithStoredSettingsBringsTheServerUp()
        {
            // Exactly one true means the start event was raised once, reporting a running server.
            Assert.Equal(new[] { true }, fixture.Started.ToArray());
            Assert.True(server.IsRunning);
            // The node manager was made when the root node manager started: the Plants folder is in Objects.
            ReferenceDescription plants = Assert.Single(browse(ObjectIds.ObjectsFolder), r => r.BrowseName.Name == "Plants");
            Assert.Equal(new NodeId("Plants", server.NodeMng.InstanceNamespaceIndex), (NodeId)plants.NodeId);
            Assert.NotNull(client.getPlantDescriptors());
        }

        [Fact]
        public void EndpointsComeFromTheStoredSettingsAndSessionsAreListedWhileOpen()
        {
            bool certificateOK;
            // certificateOK comes back false here because the fixture's application store holds no
            // certificate.
            List<UAEndPointStatus> endpoints = client.getUAEndPoints(out certificateOK);

            // The loopback adapter only; None works, the secured ones wait for a certificate.
            Assert.False(certificateOK);
            Assert.All(endpoints, e => Assert.Equal("opc.tcp://127.0.0.1:" + PORT, e.EndPointDescription.EndpointUrl));
            // The descriptions are sorted ordinally so the comparison does not depend on the order
            // the server lists its endpoints; each entry joins mode, policy display name and a
            // Good or Bad status.
            Assert.Equal(
                new[] { "None None Good", "Sign Basic256 Bad", "Sign Basic256Sha256 Bad", "SignAndEncrypt Basic256 Bad", "SignAndEncrypt Basic256Sha256 Bad" },
                endpoints.Select(e => e.EndPointDescription.SecurityMode + " " + SecurityProfiles.GetDisplayName(e.EndPointDescription.SecurityPolicyUri) + " " + (e.Status.IsGood() ? "Good" : "Bad")).OrderBy(s => s, StringComparer.Ordinal));
            Assert.All(endpoints.Where(e => e.EndPointDescription.SecurityMode != MessageSecurityMode.None), e => Assert.Equal(StatusCodes.BadNoValidCertificates, e.Status.Code));

            EndpointDescription endpoint = endpoints.Single(e => e.EndPointDescription.SecurityMode == MessageSecurityMode.None).EndPointDescription;
            // CreateSession is called directly on the server manager, so a channel context over
            // the None endpoint is put in place first and cleared in the finally block, whatever
            // the asserts do.
            SecureChannelContext.Current = new SecureChannelContext("UAInterfaceTests", endpoint, MessageEncoding.Binary);
            try
            {
                NodeId sessionId, token; double timeout; byte[] nonce, certificate; EndpointDescriptionCollection serverEndpoints;
                SignedSoftwareCertificateCollection softwareCertificates; SignatureData signature; uint maxRequest;
                // Only the authentication token is used afterwards; the other out values are taken
                // only because the signature requires them.
                server.CreateSession(new RequestHeader(), new ApplicationDescription { ApplicationUri = "urn:localhost:UAInterfaceTests" }, null, endpoint.EndpointUrl,
                    "UAInterfaceTests session", new byte[32], null, 60000, 0, out sessionId, out token, out timeout, out nonce, out certificate,
                    out serverEndpoints, out softwareCertificates, out signature, out maxRequest);

                // The client interface lists open sessions by name, with security mode and policy
                // given as text; None is expected for both.
                UASessionInfo session = Assert.Single(client.SessionList.Values, s => s.SessionName == "UAInterfaceTests session");
                Assert.Equal(new[] { "None", "None" }, new[] { session.SecurityMode, session.SecurityPolicyUri });

                // The token from CreateSession identifies which session to close.
                server.CloseSession(new RequestHeader { AuthenticationToken = token }, true);

                // The server closes the session on its thread pool.
                Assert.True(SpinWait.SpinUntil(() => !client.SessionList.Values.Any(s => s.SessionName == "UAInterfaceTests session"), TIMEOUT), "session still listed");
            }
            finally
            {
                SecureChannelContext.Current = null;
            }
        }

        [Fact]
        public void AddressSpaceBecomesNodesUnderThePlantsFolder()
        {
            // Assert.Same later checks that the plant descriptor keeps this exact endpoint object,
            // not a copy of it.
            IPEndPoint cvm = new IPEndPoint(IPAddress.Loopback, 50101);
            OPCExportPlantNode refinery = plant("Refinery", 101);
            // A measurement's own children are added under it.
            refinery.Children[0].Children[0].Children[0].Children[0].Children[0].Children.Add(new OPCExportMeasurementNode
                { Id = 8, Caption = "Band", AlarmNode = new OPCAlarmNode { Id = 8 }, SystemAlarmNode = new OPCSystemAlarmNode { Id = 3 } });
            // parseAddressSpace returns false when the plant is accepted and true when it is
            // refused; here a third endpoint is passed, whereas the parse helper passes null.
            Assert.False(client.parseAddressSpace(refinery.ToBytes(), cvm, new IPEndPoint(IPAddress.Loopback, 50050)));

            UAPlantDescriptor descriptor = Assert.Single(client.getPlantDescriptors(), p => p.PlantName == "Refinery");
            Assert.Same(cvm, descriptor.RemoteEndPoint);
            Assert.True(descriptor.Connected);

            // Plant, group, machine, machine state, channel and measurement, each of its type, by caption.
            NodeId node = new NodeId("Plants", server.NodeMng.InstanceNamespaceIndex);
            // Each step browses the current node, takes its single child with the given caption,
            // checks that child's type definition in the type namespace and descends into it; only
            // the measurement has a variable type.
            foreach (Tuple<string, uint> step in new[] { Tuple.Create("Refinery", ObjectTypes.OPCExportPlantNodeType), Tuple.Create("Hall", ObjectTypes.OPCExportMachineGroupNodeType), Tuple.Create("Pump", ObjectTypes.OPCExportMachineNodeType),
                Tuple.Create("Running", ObjectTypes.OPCExportMachineStateNodeType), Tuple.Create("Bearing", ObjectTypes.OPCExportChannelNodeType), Tuple.Create("Velocity", VariableTypes.OPCExportMeasurementNodeType) })
            {
                ReferenceDescription child = Assert.Single(browse(node), r => r.BrowseName.Name == step.Item1);
                Assert.Equal(new NodeId(step.Item2, server.NodeMng.TypeNamespaceIndex), (NodeId)child.TypeDefinition);
                node = (NodeId)child.NodeId;
            }
            // A node id is the chain of captions joined by dots, so Velocity's id spells out its
            // whole path.
            Assert.Equal("Refinery.Hall.Pump.Running.Bearing.Velocity", node.Identifier);
            Assert.Single(browse(node), r => r.BrowseName.Name == "Band");

            const string channel = "Refinery.Hall.Pump.Running.Bearing";
            const string measurement = channel + ".Velocity";
            // Expected values line up one to one with the names. MountingAngle, given as 90, is
            // read back as a double. The structure id comes back as a ulong. AlarmId 6u and
            // SystemAlarmId 1u are Velocity's alarm and system alarm ids.
            Assert.Equal(
                new object[] { "Refinery", (ulong)101, cvm.ToString(), true, "Hall", "Pump", 3u,
                    "Bearing", "mV/g", 90.0, 0.5,
                    "Velocity", "Rms", "Velocity", "mm/s", 2.0, 20.0, 0.0, 11.0, 0.0, 7.0, 0.0, 6u, 1u },
                values("Refinery.Name", "Refinery.StructureId", "Refinery.IPEndPoint", "Refinery.ConnectionState", "Refinery.Hall.Name", "Refinery.Hall.Pump.Name", "Refinery.Hall.Pump.MachineState.Id",
                    channel + ".Name", channel + ".ChannelUnit", channel + ".MountingAngle", channel + ".ZeroOffset",
                    measurement + ".Name", measurement + ".DetectorType", measurement + ".MeasurementType", measurement + ".MeasurementUnit", measurement + ".ReferenceValue",
                    measurement + ".UpperScale", measurement + ".LowerScale", measurement + ".DangerHigh.Limit", measurement + ".DangerLow.Limit",
                    measurement + ".AlertHigh.Limit", measurement + ".AlertLow.Limit", measurement + ".AlarmId", measurement + ".SystemAlarm.SystemAlarmId"));
        }

        [Fact]
        public void ValuesAreServedWithTheirTimestampsAndAnUnknownIdMarksThePlant()
        {
            // The parse helper asserts acceptance, so a refused plant fails the test here rather
            // than at the reads.
            parse(plant("Mill", 102), new IPEndPoint(IPAddress.Loopback, 50102));
            DateTime sampled = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // StructureId 102 selects the Mill plant; value ids match those set by plant(): 6 is
            // Velocity and its alarm, 3 is the machine.
            OPCExportDynamicsTransferContainer container = new OPCExportDynamicsTransferContainer { StructureId = 102 };
            container.SampleValues.Add(new OPCSampleValue { Id = 6, Value = 3.25, Quality = OPCQuality.Good, Timestamp = sampled });
            container.MachineStateValues.Add(new OPCMachineStateValue { Id = 3, MachineState = "Coast Down", Quality = OPCQuality.Good, Timestamp = sampled.AddSeconds(1) });
            // The DangerHigh alarm state's LastChange, two seconds after the sample, becomes the
            // source timestamp of the DangerHigh node.
            container.AlarmNodes.Add(new OPCAlarmNode { Id = 6, Quality = OPCQuality.Good, DangerHigh = new OPCAlarmState { State = true, LastChange = sampled.AddSeconds(2) } });

            Assert.False(client.updateValueCache(container.ToBytes()));

            string[] ids = { "Mill.Hall.Pump.Running.Bearing.Velocity", "Mill.Hall.Pump.MachineState", "Mill.Hall.Pump.Running.Bearing.Velocity.DangerHigh" };
            List<DataValue> read = readAll(ids);
            Assert.Equal(new object[] { 3.25, "Coast Down", true }, read.Select(v => v.Value));
            // Compared in UTC, the kind in which the sampled times were built; each value keeps
            // its own timestamp.
            Assert.Equal(new[] { sampled, sampled.AddSeconds(1), sampled.AddSeconds(2) }, read.Select(v => v.SourceTimestamp.ToUniversalTime()));
            Assert.All(read, v => Assert.True(v.StatusCode.IsGood()));

            // A value id the address space does not have: every value of the plant is unavailable.
            container = new OPCExportDynamicsTransferContainer { StructureId = 102 };
            container.SampleValues.Add(new OPCSampleValue { Id = 99, Value = 1.0, Quality = OPCQuality.Good, Timestamp = sampled });
            Assert.False(client.updateValueCache(container.ToBytes()));

            Assert.All(readAll(ids), v => Assert.Equal(StatusCodes.BadDataUnavailable, v.StatusCode.Code));
        }

        [Fact]
        public void SamePlantAgainUpdatesItsStaticsWithoutChildrenDeletesItAndAllPlantsCanBeDeleted()
        {
            IPEndPoint cvm = new IPEndPoint(IPAddress.Loopback, 50103);
            // A second plant, Yard, shows that deleting Works leaves other plants in place.
            parse(plant("Works", 103), cvm);
            parse(plant("Yard", 104), new IPEndPoint(IPAddress.Loopback, 50104));

            // Same caption and structure id from the same endpoint: the plant is updated in place,
            // and the changed statics show up in the read values.
            OPCExportPlantNode changed = plant("Works", 103);
            OPCExportChannelNode bearing = (OPCExportChannelNode)changed.Children[0].Children[0].Children[0].Children[0];
            bearing.ZeroOffset = -1.5;
            ((OPCExportMeasurementNode)bearing.Children[0]).MeasurementUnit = "in/s";
            ((OPCExportMeasurementNode)bearing.Children[0]).DangerHigh = 12.5;
            parse(changed, cvm);

            Assert.Equal(new object[] { -1.5, "in/s", 12.5 },
                values("Works.Hall.Pump.Running.Bearing.ZeroOffset", "Works.Hall.Pump.Running.Bearing.Velocity.MeasurementUnit", "Works.Hall.Pump.Running.Bearing.Velocity.DangerHigh.Limit"));

            // A plant sent with no children is taken as a request to delete it, removing its
            // descriptor and its nodes.
            OPCExportPlantNode empty = plant("Works", 103);
            empty.Children.Clear();
            parse(empty, cvm);

            Assert.DoesNotContain(client.getPlantDescriptors(), p => p.PlantName == "Works");
            Assert.Null(node("Works"));
            Assert.NotNull(node("Yard.Hall"));

            // This clears every plant on the shared server, including those of other tests; each
            // test parses its own plant first, so tests that run later are not affected.
            client.deleteAllPlants();

            Assert.Empty(client.getPlantDescriptors());
            Assert.Empty(browse(new NodeId("Plants", server.NodeMng.InstanceNamespaceIndex)));
        }

        [Fact]
        public void LostConnectionTurnsThePlantsValuesBadAndRaisesItsLostFlags()
        {
            IPEndPoint cvm = new IPEndPoint(IPAddress.Loopback, 50105);
            parse(plant("Quarry", 105), cvm);

            // The loss is matched by endpoint, so only plants received from this endpoint are
            // affected.
            client.signalCVMConnectionLost(cvm);

            const string measurement = "Quarry.Hall.Pump.Running.Bearing.Velocity";
            // The measurement, machine state, DangerHigh and system alarm values all turn
            // BadCommunicationError.
            Assert.All(readAll(measurement, "Quarry.Hall.Pump.MachineState", measurement + ".DangerHigh", measurement + ".SystemAlarm"),
                v => Assert.Equal(StatusCodes.BadCommunicationError, v.StatusCode.Code));
            // CVMConnectionLost is raised on the system alarm of each measurement, both Velocity
            // and Acceleration, while the plant's ConnectionState turns false.
            Assert.Equal(new object[] { true, true, false }, values(measurement + ".SystemAlarm.CVMConnectionLost", "Quarry.Hall.Pump.Running.Bearing.Acceleration.SystemAlarm.CVMConnectionLost", "Quarry.ConnectionState"));
            Assert.False(Assert.Single(client.getPlantDescriptors(), p => p.PlantName == "Quarry").Connected);
        }

        [Fact]
        public void SimulationChangesTheCachedValues()
        {
            parse(plant("Lab", 106), new IPEndPoint(IPAddress.Loopback, 50106));
            const string measurement = "Lab.Hall.Pump.Running.Bearing.Velocity";
            // Before simulation, a freshly parsed plant reads 0.0, false and "undefined" for these
            // three nodes.
            object[] before = values(measurement, measurement + ".DangerHigh", "Lab.Hall.Pump.MachineState");

            client.simulateCacheUpdate();

            object[] after = values(measurement, measurement + ".DangerHigh", "Lab.Hall.Pump.MachineState");
            Assert.Equal(new object[] { 0.0, false, "undefined" }, before);
            // Compared to 10 decimal places: one simulation step adds 0.1 to the sample value, for
            // example 0.0 becomes 0.1.
            Assert.Equal((double)before[0] + 0.1, (double)after[0], 10);
            Assert.Equal(true, after[1]);
            Assert.Contains(after[2], new object[] { "Coast Down", "Running" });
        }

        /// <summary>
        /// processPlant: a known structure id keeps its own caption, and a caption belongs to one structure id
        /// (the plant's nodes are named by it). A known id sent under another plant's caption is refused; it is not
        /// taken as an update of that other plant.
        /// </summary>
        [Fact]
        public void PlantCaptionsStayBoundToTheirStructureIds()
        {
            parse(plant("North", 107), new IPEndPoint(IPAddress.Loopback, 50107));
            parse(plant("South", 108), new IPEndPoint(IPAddress.Loopback, 50108));

            // Structure id 107 belongs to North; sending it under South's caption must be refused
            // and must not overwrite South.
            OPCExportPlantNode northAsSouth = plant("South", 107);
            ((OPCExportChannelNode)northAsSouth.Children[0].Children[0].Children[0].Children[0]).ZeroOffset = 9.0;
            Assert.True(client.parseAddressSpace(northAsSouth.ToBytes(), new IPEndPoint(IPAddress.Loopback, 50107), null));
            // North's caption under a new id, 109, is refused as well, because a caption stays
            // bound to its first structure id.
            Assert.True(client.parseAddressSpace(plant("North", 109).ToBytes(), new IPEndPoint(IPAddress.Loopback, 50109), null));

            Assert.Equal(new[] { "North", "South" }, client.getPlantDescriptors().Where(p => p.PlantName == "North" || p.PlantName == "South").Select(p => p.PlantName).OrderBy(n => n));
            // Neither refused send changed anything: both zero offsets are still 0.5 rather than
            // 9.0, and South still has structure id 108.
            Assert.Equal(new object[] { 0.5, 0.5, (ulong)108 }, values("North.Hall.Pump.Running.Bearing.ZeroOffset", "South.Hall.Pump.Running.Bearing.ZeroOffset", "South.StructureId"));
        }

        /// <summary>
        /// A plant whose nodes cannot all be made (an alarm id beyond 2^16) is refused and rolled back entirely, so
        /// the CVM can send it again once corrected.
        /// </summary>
        [Fact]
        public void RefusedPlantIsRolledBackAndCanBeSentAgain()
        {
            OPCExportPlantNode faulty = plant("Harbour", 110);
            // Velocity's alarm id is set to 70000, which is above 65535.
            faulty.Children[0].Children[0].Children[0].Children[0].Children[0].AlarmNode.Id = 70000;

            Assert.True(client.parseAddressSpace(faulty.ToBytes(), new IPEndPoint(IPAddress.Loopback, 50110), null));

            Assert.DoesNotContain(client.getPlantDescriptors(), p => p.PlantName == "Harbour");
            Assert.Null(node("Harbour"));
            // The corrected plant is accepted on the same endpoint, since nothing of the refused
            // attempt remains.
            parse(plant("Harbour", 110), new IPEndPoint(IPAddress.Loopback, 50110));
            Assert.Equal(0.0, values("Harbour.Hall.Pump.Running.Bearing.Velocity")[0]);
        }

        /// <summary>
        /// The CVM reconnects and sends its plant again before the old connection's end is seen: the plant is
        /// connected again on the new connection, and the late loss of the old one leaves it alone.
        /// </summary>
        [Fact]
        public void PlantSentOverANewConnectionIsNotLostWithTheOldOne()
        {
            IPEndPoint oldConnection = new IPEndPoint(IPAddress.Loopback, 50111);
            IPEndPoint newConnection = new IPEndPoint(IPAddress.Loopback, 50112);
            // Sequence: old connection lost, plant resent over the new connection, then a late
            // loss report for the old connection.
            parse(plant("Dock", 111), oldConnection);
            client.signalCVMConnectionLost(oldConnection);

            parse(plant("Dock", 111), newConnection);
            client.signalCVMConnectionLost(oldConnection);

            UAPlantDescriptor descriptor = Assert.Single(client.getPlantDescriptors(), p => p.PlantName == "Dock");
            Assert.Same(newConnection, descriptor.RemoteEndPoint);
            Assert.True(descriptor.Connected);
            // After the late loss report, the flag stays false, ConnectionState stays true and the
            // stored endpoint text is the new connection's.
            Assert.Equal(new object[] { false, true, newConnection.ToString() },
                values("Dock.Hall.Pump.Running.Bearing.Velocity.SystemAlarm.CVMConnectionLost", "Dock.ConnectionState", "Dock.IPEndPoint"));
        }

        /// <summary>
        /// A plant as the CVM exports it: plant, group, machine, machine state, channel and two measurements.
        /// </summary>
        private static OPCExportPlantNode plant(string caption, ulong structureId)
        {
            // Node ids 1 to 7 double as alarm ids; the tests rely on 6 (Velocity) and 3 (machine)
            // in value containers, and on system alarm ids 1 and 2.
            OPCExportChannelNode channel = new OPCExportChannelNode { Id = 5, Caption = "Bearing", AlarmNode = new OPCAlarmNode { Id = 5 }, ChannelUnit = "mV/g", MountingAngle = 90, ZeroOffset = 0.5 };
            channel.Children.Add(new OPCExportMeasurementNode
            {
                Id = 6, Caption = "Velocity", AlarmNode = new OPCAlarmNode { Id = 6 }, SystemAlarmNode = new OPCSystemAlarmNode { Id = 1 },
                Description = "bearing velocity", Detector = DetectorType.Rms, MeasurementType = MeasurementType.Velocity, MeasurementUnit = "mm/s",
                ReferenceValue = 2, UpperScale = 20, LowerScale = 0, DangerHigh = 11, DangerLow = 0, AlertHigh = 7, AlertLow = 0
            });
            channel.Children.Add(new OPCExportMeasurementNode
            {
                Id = 7, Caption = "Acceleration", AlarmNode = new OPCAlarmNode { Id = 7 }, SystemAlarmNode = new OPCSystemAlarmNode { Id = 2 },
                Detector = DetectorType.Peak, MeasurementType = MeasurementType.Acceleration, MeasurementUnit = "g"
            });
            OPCExportMachineStateNode state = new OPCExportMachineStateNode { Id = 4, Caption = "Running", AlarmNode = new OPCAlarmNode { Id = 4 } };
            state.Children.Add(channel);
            OPCExportMachineNode machine = new OPCExportMachineNode { Id = 3, Caption = "Pump", AlarmNode = new OPCAlarmNode { Id = 3 } };
            machine.Children.Add(state);
            OPCExportMachineGroupNode group = new OPCExportMachineGroupNode { Id = 2, Caption = "Hall", AlarmNode = new OPCAlarmNode { Id = 2 } };
            group.Children.Add(machine);
            OPCExportPlantNode plantNode = new OPCExportPlantNode { Id = 1, Caption = caption, StructureId = structureId, AlarmNode = new OPCAlarmNode { Id = 1 } };
            plantNode.Children.Add(group);
            return plantNode;
        }

        /// <summary>
        /// Asserts a false return, meaning accepted, and names the plant's caption in the failure
        /// message.
        /// </summary>
        private void parse(OPCExportPlantNode plantNode, IPEndPoint remoteEndPoint)
        {
            Assert.False(client.parseAddressSpace(plantNode.ToBytes(), remoteEndPoint, null), "address space of " + plantNode.Caption + " refused");
        }

        private Node node(string name)
        {
            // Looks the node up by its dotted caption id in the instance namespace; the tests
            // expect null once a plant is removed.
            return server.NodeMng.FindInMemoryNode(new NodeId(name, server.NodeMng.InstanceNamespaceIndex));
        }

        private List<ReferenceDescription> browse(NodeId nodeId)
        {
            // Browses through the server's internal client with its default request context, so no
            // session is needed; only forward hierarchical references are followed.
            return server.InternalClient.Browse(server.DefaultRequestContext, null, new BrowseDescription
            {
                NodeId = nodeId,
                BrowseDirection = BrowseDirection.Forward,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                ResultMask = 63
            });
        }

        private List<DataValue> readAll(params string[] names)
        {
            // Both timestamps are requested so that SourceTimestamp is filled for the timestamp
            // checks.
            return server.InternalClient.Read(server.DefaultRequestContext, TimestampsToReturn.Both,
                names.Select(n => new ReadValueId { NodeId = new NodeId(n, server.NodeMng.InstanceNamespaceIndex), AttributeId = Attributes.Value }).ToList());
        }

        private object[] values(params string[] names)
        {
            // Keeps only each value and drops its status, so callers that care about status use
            // readAll instead.
            return readAll(names).Select(v => v.Value).ToArray();
        }
    }
}
