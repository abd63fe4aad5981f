using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Defines a method used to create an AggregateCalculator
    /// </summary>
    public delegate IAggregateCalculator AggregatorFactory(
        NodeId aggregateId, 
        DateTime startTime,
        DateTime endTime,
        double processingInterval,
        bool stepped,
        AggregateConfiguration configuration);

    /// <summary>
    /// Provides an interface for an object that calculates an aggregate.
    /// </summary>
    public interface IAggregateCalculator
    {
        /// <summary>
        /// Returns the aggregate that the calculator supports.
        /// </summary> 
        NodeId AggregateId { get; }
        
        /// <summary>
        /// Queues a raw value for processed and returns true if it is within range.
        /// </summary>
        /// <param name="value">The raw value to queue.</param>
        /// <returns>True if the value was within the calculation period. False if the value is outside the period and the calculation is ended.</returns>
        bool QueueRawValue(DataValue value);

        /// <summary> 
        /// Returns the processed value. 
        /// </summary> 
        /// <param name="returnPartial">A flag indicating that the partial value should be returned even if the end time has not passed.</param>
        /// <returns>The processed value or null if more data is required and returnPartial is false.</returns>
        DataValue GetProcessedValue(bool returnPartial);

        /// <summary> 
        /// Whether the calculation is finished.
        /// </summary>
        bool HasEndTimePassed(DateTime currentTime);
    }
}
