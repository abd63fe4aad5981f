/*
 * Defines the XML shapes of alarm states sent between a CVM and the server. Limit alarm nodes
 * share one quality across their four states, while system alarm states each carry their own
 * quality beside State and LastChange.
 */
using System;
using System.Xml.Serialization;

namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer
{
    public class OPCAlarmState
    {
        [XmlAttribute] public bool State { get; set; }
        [XmlAttribute] public DateTime LastChange { get; set; }
    }

    /// <summary>
    /// The four limit alarms of a node; one quality applies to all four.
    /// </summary>
    public class OPCAlarmNode
    {
        [XmlAttribute] public uint Id { get; set; }
        [XmlAttribute] public OPCQuality Quality { get; set; }
        /// <summary>
        /// Each state starts non-null, so a node built in code, or read from XML that lacks this
        /// element, still has a usable state.
        /// </summary>
        public OPCAlarmState DangerHigh { get; set; } = new OPCAlarmState();
        public OPCAlarmState DangerLow { get; set; } = new OPCAlarmState();
        public OPCAlarmState AlertHigh { get; set; } = new OPCAlarmState();
        public OPCAlarmState AlertLow { get; set; } = new OPCAlarmState();
    }

    public class OPCSystemAlarmState : OPCAlarmState
    {
        [XmlAttribute] public OPCQuality Quality { get; set; }
    }

    /// <summary>
    /// The system alarms of a measurement, each with its own quality.
    /// </summary>
    public class OPCSystemAlarmNode
    {
        [XmlAttribute] public uint Id { get; set; }
        public OPCSystemAlarmState DataConnectionLost { get; set; } = new OPCSystemAlarmState();
        public OPCSystemAlarmState CVMSystemAlarm { get; set; } = new OPCSystemAlarmState();
        public OPCSystemAlarmState SensorFailureDetected { get; set; } = new OPCSystemAlarmState();
        /// <summary>
        /// XmlSerializer uses the property name, spelling included, as the element name, so
        /// renaming it breaks exchange with the other side.
        /// </summary>
        public OPCSystemAlarmState ChanellDataQualityIsBad { get; set; } = new OPCSystemAlarmState();
    }
}
