/*
 * Tests the backend link over loopback, and the serialization of a six-level plant tree and of a
 * values container. runWithListener sets up the shared TCPServersManager with
 * OPCBackendServerProtocolHandler and subscribes to its connect and disconnect events. It also
 * hooks each handler's address-space and dynamic-data events, so every event lands in one of three
 * blocking queues that the tests drain with take. The socket tests write OPCCodec-framed messages
 * from a plain TcpClient and read acks back with OPCCodec.decode. The manager is a singleton, so
 * runWithListener stops listening and unhooks its lambdas in a finally block, even when an
 * assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes;
using NorsaVex.OPCServer.OPCBackendCommunicationLib;
using NorsaVex.OPCServer.TCPLib;
using Xunit;

namespace NorsaVex.OPCServer.Tests
{
    /// <summary>
    /// The CVM backend link: TCPLib, OPCBackendCommunicationLib and the data-transfer library, on
    /// loopback only. TCPServersManager is a process-wide singleton; each test stops its listeners.
    /// </summary>
    public class BackendLinkTests
    {
        /// <summary>
        /// Milliseconds. Used both as the client's receive timeout and as the wait in take, so a
        /// missing event or ack fails the test after five seconds instead of hanging it.
        /// </summary>
        private const int TIMEOUT = 5000;

        /// <summary>
        /// Holds (sender, handler) pairs from OnClientConnected. xUnit builds a new instance of the
        /// class for each test, so this queue and the two below start empty in every test.
        /// </summary>
        private readonly BlockingCollection<Tuple<object, TCPBaseProtocolHandler>> connected = new BlockingCollection<Tuple<object, TCPBaseProtocolHandler>>();
        private readonly BlockingCollection<Tuple<object, TCPBaseProtocolHandler>> disconnected = new BlockingCollection<Tuple<object, TCPBaseProtocolHandler>>();
        /// <summary>
        /// Holds (label, sender, payload) triples. The label is "address space" or "values", as set
        /// by the lambdas in runWithListener.
        /// </summary>
        private readonly BlockingCollection<Tuple<string, object, byte[]>> received = new BlockingCollection<Tuple<string, object, byte[]>>();

        [Fact]
        public void ConnectionDeliversFramedMessagesAndAcksAndReportsItsEnd()
        {
            // Port 0 lets the system choose a free port. runWithListener passes the port actually
            // bound to the lambda.
            runWithListener(new List<IPEndPoint> { new IPEndPoint(IPAddress.Loopback, 0) }, port =>
            {
                using (TcpClient client = connect(port))
                {
                    NetworkStream stream = client.GetStream();
                    // The connection event comes from the server side after Connect returns, so
                    // the test waits for it through the queue.
                    Tuple<object, TCPBaseProtocolHandler> connection = take(connected);
                    OPCBackendServerProtocolHandler handler = Assert.IsType<OPCBackendServerProtocolHandler>(connection.Item2);
                    // The event's sender is the handler object itself, not the manager.
                    Assert.Same(handler, connection.Item1);
                    // The server side reports the client's own address and ephemeral port as the
                    // remote endpoint.
                    Assert.Equal(client.Client.LocalEndPoint, handler.RemoteEndPoint);
                    // Kept so the test can check, after the disconnect, that the handler still
                    // reports the very same endpoint object.
                    IPEndPoint remoteEndPoint = handler.RemoteEndPoint;

                    byte[] addressSpace = { 1, 2, 3, 4, 5 };
                    // 70000 bytes is more than 64 KiB, so the server may receive it in several
                    // socket reads. The equality check below shows that the frame still arrives
                    // whole. The fixed seed 3 makes the bytes the same on every run.
                    byte[] values = new byte[70000];
                    new Random(3).NextBytes(values);
                    // The two frames are written back to back with no wait between them, so the
                    // handler must split them at the frame boundary and raise the two events in
                    // send order.
                    write(stream, OPCCodec.encode(OPCCodec.MESSAGETYPE.ADDRESSSPACE, addressSpace));
                    write(stream, OPCCodec.encode(OPCCodec.MESSAGETYPE.DYNAMICDATA, values));

                    Tuple<string, object, byte[]> first = take(received);
                    Tuple<string, object, byte[]> second = take(received);
                    Assert.Equal("address space", first.Item1);
                    Assert.Same(handler, first.Item2);
                    Assert.Equal(addressSpace, first.Item3);
                    Assert.Equal("values", second.Item1);
                    Assert.Equal(values, second.Item3);

                    // The two acks carry opposite flags, so the decoded frames show which call
                    // produced which ack. Each ack's payload is the single flag byte.
                    handler.ackAddressSpaceReceived(OPCCodec.ACKFLAG.ACK_POSITIVE);
                    handler.ackData(OPCCodec.ACKFLAG.ACK_NEGATIVE);
                    OPCCodec.MESSAGETYPE messageType;
                    // decode reads exactly one frame from the stream, returns its payload and
                    // gives its type through the out parameter.
                    Assert.Equal(new[] { (byte)OPCCodec.ACKFLAG.ACK_POSITIVE }, OPCCodec.decode(stream, out messageType));
                    Assert.Equal(OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE, messageType);
                    Assert.Equal(new[] { (byte)OPCCodec.ACKFLAG.ACK_NEGATIVE }, OPCCodec.decode(stream, out messageType));
                    Assert.Equal(OPCCodec.MESSAGETYPE.ACK_DATA, messageType);

                    // Closing the client ends the server-side stream, which raises
                    // OnClientDisconnected for the same handler.
                    client.Close();
                    Tuple<object, TCPBaseProtocolHandler> end = take(disconnected);
                    Assert.Same(handler, end.Item2);
                    // Even after the connection has ended, the handler still returns the endpoint
                    // object captured while it was connected.
                    Assert.Same(remoteEndPoint, end.Item2.RemoteEndPoint);
                }
            });
        }

        [Fact]
        public void ListeningIsComparedByValueAndStopListeningClosesConnections()
        {
            // Holds a loopback port open, so the second endpoint passed to startListening cannot
            // be bound.
            TcpListener occupier = new TcpListener(IPAddress.Loopback, 0);
            occupier.Start();
            try
            {
                IPEndPoint occupied = (IPEndPoint)occupier.LocalEndpoint;
                // One free endpoint and one taken endpoint. With expectErrors set, runWithListener
                // requires startListening to return true, and requires getListenerEndPoints to
                // list only the endpoint that bound.
                runWithListener(new List<IPEndPoint> { new IPEndPoint(IPAddress.Loopback, 0), occupied }, port =>
                {
                    Assert.True(TCPServersManager.Instance.IsListening(new IPEndPoint(IPAddress.Parse("127.0.0.1"), port)));
                    Assert.False(TCPServersManager.Instance.IsListening(occupied));

                    using (TcpClient client = connect(port))
                    {
                        TCPBaseProtocolHandler handler = take(connected).Item2;
                        // Stops listening while a client is still connected, to show that existing
                        // connections are closed too, not just the listener.
                        TCPServersManager.Instance.stopListening();

                        Assert.Same(handler, take(disconnected).Item2);
                        // On the client side the closed connection reads as either end of stream
                        // or a reset. readOrReset maps both to 0.
                        Assert.Equal(0, readOrReset(client.GetStream()));
                        Assert.False(TCPServersManager.Instance.IsListening(new IPEndPoint(IPAddress.Loopback, port)));
                        // With the listener gone, the connection is refused and Connect throws
                        // SocketException.
                        Assert.Throws<SocketException>(() => connect(port));
                    }
                }, expectErrors: true);
            }
            finally
            {
                // Releases the taken port even when an assertion above fails.
                occupier.Stop();
            }
        }

        [Fact]
        public void PlantAndValuesComeBackWithEveryMemberTheServerReads()
        {
            // One timestamp feeds every alarm state and value, so the DateTime values read back
            // can be compared exactly. The alarm helpers offset it by whole seconds.
            DateTime now = DateTime.Now;
            // Every member gets a distinct value that is not the default, so a dropped or swapped
            // member fails an assertion. Numbers such as 20.25 and 0.125 are exact in binary, so
            // comparing doubles for equality is exact.
            OPCExportMeasurementNode measurement = new OPCExportMeasurementNode
            {
                Id = 6, Caption = "Velocity", AlarmNode = alarm(6, now), SystemAlarmNode = systemAlarm(1, now),
                Description = "bearing", Detector = DetectorType.PeakToPeak, MeasurementType = MeasurementType.Displacement,
                MeasurementUnit = "um", ReferenceValue = 1.5, UpperScale = 20.25, LowerScale = -1.5,
                DangerHigh = 11.5, DangerLow = -0.5, AlertHigh = 7.25, AlertLow = 0.125
            };
            OPCExportChannelNode channel = new OPCExportChannelNode { Id = 5, Caption = "Channel", AlarmNode = alarm(5, now), ChannelUnit = "mV/g", MountingAngle = 45.5, ZeroOffset = -0.25 };
            channel.Children.Add(measurement);
            OPCExportMachineStateNode state = new OPCExportMachineStateNode { Id = 4, Caption = "Running", AlarmNode = alarm(4, now) };
            state.Children.Add(channel);
            OPCExportMachineNode machine = new OPCExportMachineNode { Id = 3, Caption = "Pump", AlarmNode = alarm(3, now) };
            machine.Children.Add(state);
            OPCExportMachineGroupNode group = new OPCExportMachineGroupNode { Id = 2, Caption = "Hall", AlarmNode = alarm(2, now) };
            group.Children.Add(machine);
            // 1UL << 40 lies above the uint range, so it only comes back unchanged if all 64 bits
            // are carried.
            OPCExportPlantNode plant = new OPCExportPlantNode { Id = 1, Caption = "Plant", StructureId = 1UL << 40, AlarmNode = alarm(1, now) };
            plant.Children.Add(group);

            // ToBytes serializes the whole tree from the plant down, and the generic ToObj
            // rebuilds it.
            OPCExportPlantNode plantBack = plant.ToBytes().ToObj<OPCExportPlantNode>();
            // Called before any traversal. The Parent checks in the loop run on the initialized
            // copy.
            plantBack.Initialize();

            Assert.Equal(1UL << 40, plantBack.StructureId);
            // Walks the copy in step with the original chain. Each level was built with exactly
            // one child, so Children[0] is that child.
            OPCExportBaseNode node = plantBack;
            foreach (OPCExportBaseNode expected in new OPCExportBaseNode[] { plant, group, machine, state, channel, measurement })
            {
                Assert.IsType(expected.GetType(), node);
                Assert.Equal(expected.Id, node.Id);
                Assert.Equal(expected.Caption, node.Caption);
                assertAlarm(expected.AlarmNode, node.AlarmNode);
                Assert.Equal(expected.Children.Count, node.Children.Count);
                // The measurement has no children, so the last pass does not descend and node
                // stays on the measurement.
                if (node.Children.Count > 0)
                {
                    Assert.Same(node, node.Children[0].Parent);
                    node = node.Children[0];
                }
            }
            OPCExportMeasurementNode measurementBack = (OPCExportMeasurementNode)node;
            assertSystemAlarm(measurement.SystemAlarmNode, measurementBack.SystemAlarmNode);
            // The object arrays are compared element by element as boxed values, so each value's
            // type must match as well as its value.
            Assert.Equal(
                new object[] { "bearing", DetectorType.PeakToPeak, MeasurementType.Displacement, "um", 1.5, 20.25, -1.5, 11.5, -0.5, 7.25, 0.125 },
                new object[] { measurementBack.Description, measurementBack.Detector, measurementBack.MeasurementType, measurementBack.MeasurementUnit, measurementBack.ReferenceValue,
                    measurementBack.UpperScale, measurementBack.LowerScale, measurementBack.DangerHigh, measurementBack.DangerLow, measurementBack.AlertHigh, measurementBack.AlertLow });
            // Reaches the channel through Parent to check the channel-only members that the loop
            // does not cover.
            OPCExportChannelNode channelBack = (OPCExportChannelNode)measurementBack.Parent;
            Assert.Equal(new object[] { "mV/g", 45.5, -0.25 }, new object[] { channelBack.ChannelUnit, channelBack.MountingAngle, channelBack.ZeroOffset });

            OPCExportDynamicsTransferContainer container = new OPCExportDynamicsTransferContainer { StructureId = 1UL << 40 };
            container.SampleValues.Add(new OPCSampleValue { Id = 6, Value = 3.25, Quality = OPCQuality.Uncertain, Timestamp = now });
            container.MachineStateValues.Add(new OPCMachineStateValue { Id = 3, MachineState = "Coast Down", Quality = OPCQuality.Bad, Timestamp = now });
            container.AlarmNodes.Add(alarm(6, now));
            container.SystemAlarmNodes.Add(systemAlarm(1, now));

            // Deserialize is a static factory on the container, unlike the ToObj extension used
            // for the plant.
            OPCExportDynamicsTransferContainer containerBack = OPCExportDynamicsTransferContainer.Deserialize(container.ToBytes());

            Assert.Equal(1UL << 40, containerBack.StructureId);
            OPCSampleValue sample = Assert.Single(containerBack.SampleValues);
            // 6u is written as uint because Id is a uint. A boxed int 6 would not equal a boxed
            // uint 6.
            Assert.Equal(new object[] { 6u, 3.25, OPCQuality.Uncertain, now }, new object[] { sample.Id, sample.Value, sample.Quality, sample.Timestamp });
            OPCMachineStateValue machineState = Assert.Single(containerBack.MachineStateValues);
            Assert.Equal(new object[] { 3u, "Coast Down", OPCQuality.Bad, now }, new object[] { machineState.Id, machineState.MachineState, machineState.Quality, machineState.Timestamp });
            assertAlarm(container.AlarmNodes[0], Assert.Single(containerBack.AlarmNodes));
            assertSystemAlarm(container.SystemAlarmNodes[0], Assert.Single(containerBack.SystemAlarmNodes));
        }

        [Fact]
        public void BytesWithoutAPlantGiveNullAndBytesWithoutValuesThrow()
        {
            // A plant with only a caption set, used as bytes that are not a values container.
            byte[] plantBytes = new OPCExportPlantNode { Caption = "Plant" }.ToBytes();

            // ToObj returns null both for a values container's bytes and for three arbitrary
            // bytes. It does not throw.
            Assert.Null(new OPCExportDynamicsTransferContainer().ToBytes().ToObj<OPCExportPlantNode>());
            Assert.Null(new byte[] { 0, 1, 2 }.ToObj<OPCExportPlantNode>());
            // Deserialize, by contrast, throws InvalidOperationException when given plant bytes.
            Assert.Throws<InvalidOperationException>(() => OPCExportDynamicsTransferContainer.Deserialize(plantBytes));
        }

        /// <summary>
        /// Sets up the singleton manager, runs the test with the one bound port, then stops and
        /// unhooks. expectErrors is the result that startListening must return.
        /// </summary>
        private void runWithListener(List<IPEndPoint> endPoints, Action<int> test, bool expectErrors = false)
        {
            TCPServersManager manager = TCPServersManager.Instance;
            manager.ProtocolHandlerType = typeof(OPCBackendServerProtocolHandler);
            // The payload events are subscribed, and the connection is queued, before start is
            // called on the handler. So both listeners are attached by the time the handler is
            // started.
            EventHandler<TCPBaseProtocolHandler> onConnected = (sender, handler) =>
            {
                OPCBackendServerProtocolHandler opcHandler = (OPCBackendServerProtocolHandler)handler;
                opcHandler.OnAddressSpaceReceived += (s, bytes) => received.Add(Tuple.Create("address space", s, bytes));
                opcHandler.OnDynamicDataReceived += (s, bytes) => received.Add(Tuple.Create("values", s, bytes));
                connected.Add(Tuple.Create(sender, handler));
                opcHandler.start();
            };
            EventHandler<TCPBaseProtocolHandler> onDisconnected = (sender, handler) => disconnected.Add(Tuple.Create(sender, handler));
            manager.OnClientConnected += onConnected;
            manager.OnClientDisconnected += onDisconnected;
            try
            {
                // startListening's bool result must equal expectErrors: false when every endpoint
                // bound, true in the taken-port test.
                Assert.Equal(expectErrors, manager.startListening(endPoints));
                // Assert.Single requires exactly one bound listener. Its Port is the real port
                // even when port 0 was asked for.
                test(Assert.Single(manager.getListenerEndPoints()).Port);
            }
            finally
            {
                // The manager outlives this test instance. Unsubscribing keeps later tests from
                // adding events to this instance's queues.
                manager.stopListening();
                manager.OnClientConnected -= onConnected;
                manager.OnClientDisconnected -= onDisconnected;
            }
        }

        private static TcpClient connect(int port)
        {
            // ReceiveTimeout is set on the client so that reads by decode and readOrReset fail
            // after TIMEOUT rather than blocking.
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = TIMEOUT;
            return client;
        }

        private static T take<T>(BlockingCollection<T> collection)
        {
            T item;
            // TryTake returns false if nothing arrives within TIMEOUT, and the assertion message
            // names the cause.
            Assert.True(collection.TryTake(out item, TIMEOUT), "no event within the timeout");
            return item;
        }

        private static void write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// A connection closed by the other side reads as its end (0) or as a reset.
        /// </summary>
        private static int readOrReset(Stream stream)
        {
            try
            {
                // Reads a single byte. An orderly close returns 0. Any exception other than a
                // connection reset propagates.
                return stream.Read(new byte[1], 0, 1);
            }
            catch (IOException ex) when (ex.InnerException is SocketException socketException && socketException.SocketErrorCode == SocketError.ConnectionReset)
            {
                return 0;
            }
        }

        /// <summary>
        /// The four states alternate true and false, with change times at +0 to +3 seconds, so a
        /// swapped pair fails assertAlarm.
        /// </summary>
        private static OPCAlarmNode alarm(uint id, DateTime lastChange)
        {
            return new OPCAlarmNode
            {
                Id = id,
                Quality = OPCQuality.Bad,
                DangerHigh = new OPCAlarmState { State = true, LastChange = lastChange },
                DangerLow = new OPCAlarmState { State = false, LastChange = lastChange.AddSeconds(1) },
                AlertHigh = new OPCAlarmState { State = true, LastChange = lastChange.AddSeconds(2) },
                AlertLow = new OPCAlarmState { State = false, LastChange = lastChange.AddSeconds(3) }
            };
        }

        /// <summary>
        /// Each state also gets its own quality, so assertSystemAlarm can tell the four states
        /// apart by quality as well.
        /// </summary>
        private static OPCSystemAlarmNode systemAlarm(uint id, DateTime lastChange)
        {
            return new OPCSystemAlarmNode
            {
                Id = id,
                DataConnectionLost = new OPCSystemAlarmState { State = true, Quality = OPCQuality.Good, LastChange = lastChange },
                CVMSystemAlarm = new OPCSystemAlarmState { State = false, Quality = OPCQuality.Bad, LastChange = lastChange.AddSeconds(1) },
                SensorFailureDetected = new OPCSystemAlarmState { State = true, Quality = OPCQuality.Uncertain, LastChange = lastChange.AddSeconds(2) },
                ChanellDataQualityIsBad = new OPCSystemAlarmState { State = true, Quality = OPCQuality.Good, LastChange = lastChange.AddSeconds(3) }
            };
        }

        private static void assertAlarm(OPCAlarmNode expected, OPCAlarmNode actual)
        {
            Assert.Equal(new object[] { expected.Id, expected.Quality }, new object[] { actual.Id, actual.Quality });
            // One selector per state. Each selector picks the same member from both alarms, and
            // their State and LastChange are compared together.
            foreach (Func<OPCAlarmNode, OPCAlarmState> state in new Func<OPCAlarmNode, OPCAlarmState>[] { x => x.DangerHigh, x => x.DangerLow, x => x.AlertHigh, x => x.AlertLow })
            {
                Assert.Equal(new object[] { state(expected).State, state(expected).LastChange }, new object[] { state(actual).State, state(actual).LastChange });
            }
        }

        private static void assertSystemAlarm(OPCSystemAlarmNode expected, OPCSystemAlarmNode actual)
        {
            Assert.Equal(expected.Id, actual.Id);
            foreach (Func<OPCSystemAlarmNode, OPCSystemAlarmState> state in new Func<OPCSystemAlarmNode, OPCSystemAlarmState>[] { x => x.DataConnectionLost, x => x.CVMSystemAlarm, x => x.SensorFailureDetected, x => x.ChanellDataQualityIsBad })
            {
                // Unlike assertAlarm, each system alarm state's Quality is compared too, because
                // OPCSystemAlarmState carries one per state.
                Assert.Equal(new object[] { state(expected).State, state(expected).Quality, state(expected).LastChange }, new object[] { state(actual).State, state(actual).Quality, state(actual).LastChange });
            }
        }
    }
}
