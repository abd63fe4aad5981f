// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the details, values and results of the HistoryRead and HistoryUpdate services (Parts 4 and 11).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A node whose history is read (Part 4, HistoryReadValueId).
    /// </summary>
    public class HistoryReadValueId : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(635); } }

        public NodeId NodeId { get; set; }
        public string IndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
        public byte[] ContinuationPoint { get; set; }
    }

    /// <summary>
    /// The result of reading the history of one node (Part 4, HistoryReadResult).
    /// </summary>
    public class HistoryReadResult : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(638); } }

        public StatusCode StatusCode { get; set; }
        public byte[] ContinuationPoint { get; set; }
        public ExtensionObject HistoryData { get; set; }
    }

    /// <summary>
    /// Base of the kinds of history read (Part 11, HistoryReadDetails).
    /// </summary>
    public abstract class HistoryReadDetails : EncodeableObject
    {
    }

    /// <summary>
    /// Reads the events of a notifier (Part 11, ReadEventDetails).
    /// </summary>
    public class ReadEventDetails : HistoryReadDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(644); } }
    }

    /// <summary>
    /// Reads raw or modified values (Part 11, ReadRawModifiedDetails).
    /// </summary>
    public class ReadRawModifiedDetails : HistoryReadDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(647); } }

        public bool IsReadModified { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public uint NumValuesPerNode { get; set; }
        public bool ReturnBounds { get; set; }
    }

    /// <summary>
    /// Reads aggregates of the values (Part 11, ReadProcessedDetails); one aggregate per node to read.
    /// </summary>
    public class ReadProcessedDetails : HistoryReadDetails
    {
        public ReadProcessedDetails()
        {
            AggregateType = new NodeIdCollection();
            AggregateConfiguration = new AggregateConfiguration();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(650); } }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double ProcessingInterval { get; set; }
        public NodeIdCollection AggregateType { get; set; }
        public AggregateConfiguration AggregateConfiguration { get; set; }
    }

    /// <summary>
    /// Reads the values at given times (Part 11, ReadAtTimeDetails).
    /// </summary>
    public class ReadAtTimeDetails : HistoryReadDetails
    {
        public ReadAtTimeDetails()
        {
            ReqTimes = new List<DateTime>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(653); } }

        public List<DateTime> ReqTimes { get; set; }
        public bool UseSimpleBounds { get; set; }
    }

    /// <summary>
    /// The values of a history read (Part 11, HistoryData).
    /// </summary>
    public class HistoryData : EncodeableObject
    {
        public HistoryData()
        {
            DataValues = new DataValueCollection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(656); } }

        public DataValueCollection DataValues { get; set; }
    }

    /// <summary>
    /// How a historical value was modified (Part 11, ModificationInfo).
    /// </summary>
    public class ModificationInfo : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(11216); } }
    }

    /// <summary>
    /// The modified values of a history read and how each was modified (Part 11, HistoryModifiedData).
    /// </summary>
    public class HistoryModifiedData : HistoryData
    {
        public HistoryModifiedData()
        {
            ModificationInfos = new List<ModificationInfo>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(11217); } }

        public List<ModificationInfo> ModificationInfos { get; set; }
    }

    /// <summary>
    /// The fields of a historical event (Part 11, HistoryEventFieldList).
    /// </summary>
    public class HistoryEventFieldList : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(920); } }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Base of the kinds of history update (Part 11, HistoryUpdateDetails).
    /// </summary>
    public abstract class HistoryUpdateDetails : EncodeableObject
    {
        public NodeId NodeId { get; set; }
    }

    /// <summary>
    /// Inserts, replaces or updates values (Part 11, UpdateDataDetails).
    /// </summary>
    public class UpdateDataDetails : HistoryUpdateDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(680); } }

        public PerformUpdateType PerformInsertReplace { get; set; }
    }

    /// <summary>
    /// Inserts, replaces, updates or removes structured values (Part 11, UpdateStructureDataDetails).
    /// </summary>
    public class UpdateStructureDataDetails : HistoryUpdateDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(11295); } }

        public PerformUpdateType PerformInsertReplace { get; set; }
    }

    /// <summary>
    /// Inserts, replaces or updates events (Part 11, UpdateEventDetails).
    /// </summary>
    public class UpdateEventDetails : HistoryUpdateDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(683); } }

        public PerformUpdateType PerformInsertReplace { get; set; }
    }

    /// <summary>
    /// Deletes raw or modified values in a time range (Part 11, DeleteRawModifiedDetails).
    /// </summary>
    public class DeleteRawModifiedDetails : HistoryUpdateDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(686); } }
    }

    /// <summary>
    /// Deletes the values at given times (Part 11, DeleteAtTimeDetails).
    /// </summary>
    public class DeleteAtTimeDetails : HistoryUpdateDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(689); } }
    }

    /// <summary>
    /// Deletes events (Part 11, DeleteEventDetails).
    /// </summary>
    public class DeleteEventDetails : HistoryUpdateDetails
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(692); } }
    }

    /// <summary>
    /// The result of one history update (Part 4, HistoryUpdateResult).
    /// </summary>
    public class HistoryUpdateResult : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(695); } }

        public StatusCode StatusCode { get; set; }
    }
}
