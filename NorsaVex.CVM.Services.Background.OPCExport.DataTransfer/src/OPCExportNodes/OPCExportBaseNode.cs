using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes
{
    /// <summary>
    /// A node of a plant's exported tree. Every node carries its consolidated limit alarms;
    /// measurements also carry system alarms.
    /// </summary>
    public abstract class OPCExportBaseNode
    {
        [XmlAttribute] public uint Id { get; set; }
        [XmlAttribute] public string Caption { get; set; }
        public OPCAlarmNode AlarmNode { get; set; }
        public OPCSystemAlarmNode SystemAlarmNode { get; set; }

        [XmlElement("MachineGroup", typeof(OPCExportMachineGroupNode))]
        [XmlElement("Machine", typeof(OPCExportMachineNode))]
        [XmlElement("MachineState", typeof(OPCExportMachineStateNode))]
        [XmlElement("Channel", typeof(OPCExportChannelNode))]
        [XmlElement("Measurement", typeof(OPCExportMeasurementNode))]
        public List<OPCExportBaseNode> Children { get; set; } = new List<OPCExportBaseNode>();

        /// <summary>
        /// Not transferred (it would make the tree cyclic); set by OPCExportPlantNode.Initialize.
        /// </summary>
        [XmlIgnore] public OPCExportBaseNode Parent { get; private set; }

        protected void linkChildren()
        {
            foreach (OPCExportBaseNode child in Children)
            {
                child.Parent = this;
                child.linkChildren();
            }
        }
    }
}
