// Stand-in for the OPC UA SDK base (NormeTra.UaBase): monitoring filters, content filters and their operands and results (Part 4).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Base of the filters of a monitored item (Part 4, MonitoringFilter).
    /// </summary>
    public abstract class MonitoringFilter : EncodeableObject
    {
    }

    /// <summary>
    /// Base of the results of a monitoring filter (Part 4, MonitoringFilterResult).
    /// </summary>
    public abstract class MonitoringFilterResult : EncodeableObject
    {
    }

    /// <summary>
    /// The changes of a value that are reported (Part 4, DataChangeFilter). DeadbandType holds a DeadbandType value.
    /// </summary>
    public class DataChangeFilter : MonitoringFilter
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(722); } }

        public DataChangeTrigger Trigger { get; set; }
        public uint DeadbandType { get; set; }
        public double DeadbandValue { get; set; }
    }

    /// <summary>
    /// The fields and the condition of the events that are reported (Part 4, EventFilter).
    /// </summary>
    public class EventFilter : MonitoringFilter
    {
        public EventFilter()
        {
            SelectClauses = new List<SimpleAttributeOperand>();
            WhereClause = new ContentFilter();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(725); } }

        public List<SimpleAttributeOperand> SelectClauses { get; set; }
        public ContentFilter WhereClause { get; set; }

        public object Clone()
        {
            EventFilter clone = (EventFilter)MemberwiseClone();

            if (SelectClauses != null)
            {
                clone.SelectClauses = new List<SimpleAttributeOperand>(SelectClauses);
            }

            if (WhereClause != null)
            {
                clone.WhereClause = new ContentFilter();
                clone.WhereClause.Elements.AddRange(WhereClause.Elements);
            }

            return clone;
        }
    }

    /// <summary>
    /// The aggregate a monitored item reports (Part 4, AggregateFilter).
    /// </summary>
    public class AggregateFilter : MonitoringFilter
    {
        public AggregateFilter()
        {
            AggregateConfiguration = new AggregateConfiguration();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(728); } }

        public DateTime StartTime { get; set; }
        public NodeId AggregateType { get; set; }
        public double ProcessingInterval { get; set; }
        public AggregateConfiguration AggregateConfiguration { get; set; }
    }

    /// <summary>
    /// How an aggregate treats the quality of the raw values (Part 4, AggregateConfiguration).
    /// </summary>
    public class AggregateConfiguration : EncodeableObject
    {
        /// <summary>
        /// A new configuration asks for the server's defaults.
        /// </summary>
        public AggregateConfiguration()
        {
            UseServerCapabilitiesDefaults = true;
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(948); } }

        public bool UseServerCapabilitiesDefaults { get; set; }
        public bool TreatUncertainAsBad { get; set; }
        public byte PercentDataBad { get; set; }
        public byte PercentDataGood { get; set; }
        public bool UseSlopedExtrapolation { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// The result of validating an event filter (Part 4, EventFilterResult).
    /// </summary>
    public class EventFilterResult : MonitoringFilterResult
    {
        public EventFilterResult()
        {
            SelectClauseResults = new StatusCodeCollection();
            WhereClauseResult = new ContentFilterResult();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(734); } }

        public StatusCodeCollection SelectClauseResults { get; set; }
        public ContentFilterResult WhereClauseResult { get; set; }
    }

    /// <summary>
    /// The revised settings of an aggregate filter (Part 4, AggregateFilterResult).
    /// </summary>
    public class AggregateFilterResult : MonitoringFilterResult
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(737); } }

        public DateTime RevisedStartTime { get; set; }
        public double RevisedProcessingInterval { get; set; }
        public AggregateConfiguration RevisedAggregateConfiguration { get; set; }
    }

    /// <summary>
    /// A condition made of elements (Part 4, ContentFilter); element 0 is the root.
    /// </summary>
    public class ContentFilter : EncodeableObject
    {
        public ContentFilter()
        {
            Elements = new List<ContentFilterElement>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(586); } }

        public List<ContentFilterElement> Elements { get; set; }
    }

    /// <summary>
    /// An operator and its operands (Part 4, ContentFilterElement). The operands are extension objects holding
    /// FilterOperand structures.
    /// </summary>
    public class ContentFilterElement : EncodeableObject
    {
        public ContentFilterElement()
        {
            FilterOperands = new List<ExtensionObject>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(583); } }

        public FilterOperator FilterOperator { get; set; }
        public List<ExtensionObject> FilterOperands { get; set; }
    }

    /// <summary>
    /// The result of validating a content filter element (Part 4, ContentFilterElementResult).
    /// </summary>
    public class ContentFilterElementResult : EncodeableObject
    {
        public ContentFilterElementResult()
        {
            OperandStatusCodes = new StatusCodeCollection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(604); } }

        public StatusCode StatusCode { get; set; }
        public StatusCodeCollection OperandStatusCodes { get; set; }
    }

    /// <summary>
    /// The result of validating a content filter (Part 4, ContentFilterResult).
    /// </summary>
    public class ContentFilterResult : EncodeableObject
    {
        public ContentFilterResult()
        {
            ElementResults = new List<ContentFilterElementResult>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(607); } }

        public List<ContentFilterElementResult> ElementResults { get; set; }
    }

    /// <summary>
    /// Base of the operands of a content filter element (Part 4, FilterOperand).
    /// </summary>
    public abstract class FilterOperand : EncodeableObject
    {
    }

    /// <summary>
    /// An operand that is the result of another element (Part 4, ElementOperand).
    /// </summary>
    public class ElementOperand : FilterOperand
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(592); } }

        public uint Index { get; set; }
    }

    /// <summary>
    /// An operand that is a value (Part 4, LiteralOperand).
    /// </summary>
    public class LiteralOperand : FilterOperand
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(595); } }

        public Variant Value { get; set; }
    }

    /// <summary>
    /// An operand that is a field of an event (Part 4, SimpleAttributeOperand). UserData holds what the server attaches
    /// to it after validating it.
    /// </summary>
    public class SimpleAttributeOperand : FilterOperand
    {
        public SimpleAttributeOperand()
        {
            BrowsePath = new List<QualifiedName>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(601); } }

        public NodeId TypeDefinitionId { get; set; }
        public List<QualifiedName> BrowsePath { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public object UserData { get; set; }
    }
}
