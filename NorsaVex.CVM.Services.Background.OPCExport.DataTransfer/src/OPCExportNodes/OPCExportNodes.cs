using System.Xml.Serialization;

namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes
{
    public class OPCExportMachineGroupNode : OPCExportBaseNode
    {
    }

    /// <summary>
    /// A machine; its Id is also the id of its machine state value.
    /// </summary>
    public class OPCExportMachineNode : OPCExportBaseNode
    {
    }

    public class OPCExportMachineStateNode : OPCExportBaseNode
    {
    }

    public class OPCExportChannelNode : OPCExportBaseNode
    {
        [XmlAttribute] public string ChannelUnit { get; set; }
        [XmlAttribute] public double MountingAngle { get; set; }
        [XmlAttribute] public double ZeroOffset { get; set; }
    }

    /// <summary>
    /// A measured value; its Id is the id of its sample values. DangerHigh to AlertLow are the
    /// configured limits.
    /// </summary>
    public class OPCExportMeasurementNode : OPCExportBaseNode
    {
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public DetectorType Detector { get; set; }
        [XmlAttribute] public MeasurementType MeasurementType { get; set; }
        [XmlAttribute] public string MeasurementUnit { get; set; }
        [XmlAttribute] public double ReferenceValue { get; set; }
        [XmlAttribute] public double UpperScale { get; set; }
        [XmlAttribute] public double LowerScale { get; set; }
        [XmlAttribute] public double DangerHigh { get; set; }
        [XmlAttribute] public double DangerLow { get; set; }
        [XmlAttribute] public double AlertHigh { get; set; }
        [XmlAttribute] public double AlertLow { get; set; }
    }
}
