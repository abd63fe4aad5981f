/*
 * Defines the value message for one plant, which XmlSerializer writes and reads: the container
 * names the plant's tree by StructureId and carries lists of sample, alarm and machine state
 * values. Sample values find their measurement node by Id, and machine state values find their
 * machine node by Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer
{
    public class OPCSampleValue
    {
        [XmlAttribute] public uint Id { get; set; }
        [XmlAttribute] public double Value { get; set; }
        [XmlAttribute] public OPCQuality Quality { get; set; }
        [XmlAttribute] public DateTime Timestamp { get; set; }
    }

    public class OPCMachineStateValue
    {
        [XmlAttribute] public uint Id { get; set; }
        [XmlAttribute] public string MachineState { get; set; }
        [XmlAttribute] public OPCQuality Quality { get; set; }
        [XmlAttribute] public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// One value message: new values of the plant with StructureId.
    /// </summary>
    public class OPCExportDynamicsTransferContainer
    {
        [XmlAttribute] public ulong StructureId { get; set; }
        /// <summary>
        /// The lists start empty, so a message that has no elements of one kind deserializes to an
        /// empty list rather than null.
        /// </summary>
        public List<OPCSampleValue> SampleValues { get; set; } = new List<OPCSampleValue>();
        public List<OPCAlarmNode> AlarmNodes { get; set; } = new List<OPCAlarmNode>();
        public List<OPCSystemAlarmNode> SystemAlarmNodes { get; set; } = new List<OPCSystemAlarmNode>();
        public List<OPCMachineStateValue> MachineStateValues { get; set; } = new List<OPCMachineStateValue>();

        /// <summary>
        /// Throws InvalidOperationException when the bytes hold no container.
        /// </summary>
        public static OPCExportDynamicsTransferContainer Deserialize(byte[] bytes)
        {
            // Unlike ByteArrayExtensions.ToObj, which returns null on bad input, this method lets
            // the exception through to the caller.
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (OPCExportDynamicsTransferContainer)new XmlSerializer(typeof(OPCExportDynamicsTransferContainer)).Deserialize(stream);
            }
        }
    }
}
