// Stands in for the CVM condition-monitoring system: connects to a backend endpoint of the server, sends a plant's address space and then its values, and prints the acks.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes;
using NorsaVex.OPCServer.OPCBackendCommunicationLib;

namespace CVMStandIn
{
    /// <summary>
    /// Usage: CVMStandIn.exe address:port plant.xml values.txt
    /// The plant file is the XML form of an OPCExportPlantNode tree (see example/plant.xml).
    /// Each line of the values file is one of:
    ///   sample   id quality value
    ///   state    id quality text
    ///   alarm    id quality dangerHigh dangerLow alertHigh alertLow                        (0 or 1 each)
    ///   sysalarm id quality dataConnectionLost cvmSystemAlarm sensorFailure dataQualityIsBad (0 or 1 each)
    ///   send     (sends the values of the lines before it as one message)
    ///   wait     milliseconds
    ///   close    (closes the connection and ends)
    /// Lines starting with # are comments. Values not sent at the end of the file are sent then.
    /// </summary>
    public static class Program
    {
        private const int ADDRESSSPACE_ACK_TIMEOUT = 60000;

        private static readonly AutoResetEvent addressSpaceAcked = new AutoResetEvent(false);

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: CVMStandIn.exe address:port plant.xml values.txt");
                return 2;
            }

            int separator = args[0].LastIndexOf(':');
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(args[0].Substring(0, separator)), int.Parse(args[0].Substring(separator + 1)));

            OPCExportPlantNode plant = File.ReadAllBytes(args[1]).ToObj<OPCExportPlantNode>();
            if (plant == null)
            {
                Console.WriteLine("no plant in " + args[1]);
                return 1;
            }
            string[] valueLines = File.ReadAllLines(args[2]);

            using (TcpClient client = new TcpClient())
            {
                client.Connect(endPoint);
                NetworkStream stream = client.GetStream();
                Console.WriteLine("connected to " + endPoint + " from " + client.Client.LocalEndPoint);
                Thread ackReader = new Thread(() => readAcks(stream)) { IsBackground = true };
                ackReader.Start();

                send(stream, OPCCodec.MESSAGETYPE.ADDRESSSPACE, plant.ToBytes());
                Console.WriteLine("address space of plant " + plant.Caption + " sent, structure id " + plant.StructureId);
                if (!addressSpaceAcked.WaitOne(ADDRESSSPACE_ACK_TIMEOUT))
                {
                    Console.WriteLine("no ack for the address space");
                }

                sendValues(stream, plant.StructureId, valueLines);

                client.Close();
                ackReader.Join(1000);
                Console.WriteLine("connection closed");
            }
            return 0;
        }

        private static void sendValues(NetworkStream stream, ulong structureId, string[] lines)
        {
            OPCExportDynamicsTransferContainer container = new OPCExportDynamicsTransferContainer { StructureId = structureId };
            bool pending = false;

            for (int lineNumber = 1; lineNumber <= lines.Length; lineNumber++)
            {
                string[] fields = lines[lineNumber - 1].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith("#"))
                {
                    continue;
                }

                switch (fields[0])
                {
                    case "sample":
                        container.SampleValues.Add(new OPCSampleValue
                        {
                            Id = uint.Parse(fields[1]),
                            Quality = quality(fields[2]),
                            Value = double.Parse(fields[3], CultureInfo.InvariantCulture),
                            Timestamp = DateTime.Now
                        });
                        pending = true;
                        break;
                    case "state":
                        container.MachineStateValues.Add(new OPCMachineStateValue
                        {
                            Id = uint.Parse(fields[1]),
                            Quality = quality(fields[2]),
                            MachineState = string.Join(" ", fields, 3, fields.Length - 3),
                            Timestamp = DateTime.Now
                        });
                        pending = true;
                        break;
                    case "alarm":
                        container.AlarmNodes.Add(new OPCAlarmNode
                        {
                            Id = uint.Parse(fields[1]),
                            Quality = quality(fields[2]),
                            DangerHigh = new OPCAlarmState { State = fields[3] == "1", LastChange = DateTime.Now },
                            DangerLow = new OPCAlarmState { State = fields[4] == "1", LastChange = DateTime.Now },
                            AlertHigh = new OPCAlarmState { State = fields[5] == "1", LastChange = DateTime.Now },
                            AlertLow = new OPCAlarmState { State = fields[6] == "1", LastChange = DateTime.Now }
                        });
                        pending = true;
                        break;
                    case "sysalarm":
                        OPCQuality systemAlarmQuality = quality(fields[2]);
                        container.SystemAlarmNodes.Add(new OPCSystemAlarmNode
                        {
                            Id = uint.Parse(fields[1]),
                            DataConnectionLost = new OPCSystemAlarmState { State = fields[3] == "1", Quality = systemAlarmQuality, LastChange = DateTime.Now },
                            CVMSystemAlarm = new OPCSystemAlarmState { State = fields[4] == "1", Quality = systemAlarmQuality, LastChange = DateTime.Now },
                            SensorFailureDetected = new OPCSystemAlarmState { State = fields[5] == "1", Quality = systemAlarmQuality, LastChange = DateTime.Now },
                            ChanellDataQualityIsBad = new OPCSystemAlarmState { State = fields[6] == "1", Quality = systemAlarmQuality, LastChange = DateTime.Now }
                        });
                        pending = true;
                        break;
                    case "send":
                        send(stream, OPCCodec.MESSAGETYPE.DYNAMICDATA, container.ToBytes());
                        Console.WriteLine("values sent (line " + lineNumber + ")");
                        container = new OPCExportDynamicsTransferContainer { StructureId = structureId };
                        pending = false;
                        break;
                    case "wait":
                        Thread.Sleep(int.Parse(fields[1]));
                        break;
                    case "close":
                        return;
                    default:
                        throw new FormatException("line " + lineNumber + ": unknown entry " + fields[0]);
                }
            }

            if (pending)
            {
                send(stream, OPCCodec.MESSAGETYPE.DYNAMICDATA, container.ToBytes());
                Console.WriteLine("values sent (end of file)");
            }
        }

        private static OPCQuality quality(string text)
        {
            return (OPCQuality)Enum.Parse(typeof(OPCQuality), text, true);
        }

        private static void send(NetworkStream stream, OPCCodec.MESSAGETYPE messageType, byte[] payload)
        {
            byte[] message = OPCCodec.encode(messageType, payload);
            stream.Write(message, 0, message.Length);
        }

        private static void readAcks(NetworkStream stream)
        {
            try
            {
                OPCCodec.MESSAGETYPE messageType;
                byte[] payload;
                while ((payload = OPCCodec.decode(stream, out messageType)) != null)
                {
                    Console.WriteLine((messageType == OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE ? "ack address space: " : "ack values: ") + (OPCCodec.ACKFLAG)payload[0]);
                    if (messageType == OPCCodec.MESSAGETYPE.ACK_ADDRESSSPACE)
                    {
                        addressSpaceAcked.Set();
                    }
                }
                Console.WriteLine("connection closed by the server");
            }
            catch (IOException)
            {
                // The connection was closed by this side.
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
