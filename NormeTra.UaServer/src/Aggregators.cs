/*
 * Maps the node id of each standard aggregate function to its StandardAggregate kind and builds a
 * calculator for it. CreateStandardCalculator has the same parameters and return type as the
 * factories AggregateManager stores, so it can be registered through RegisterFactory under each id
 * in the table. AggregateManager.CreateCalculator rejects a null id, looks up the factory under
 * its lock and then calls it outside the lock. The call here returns a fresh calculator each time,
 * so calculators are never shared between requests. The table is static and is only read after it
 * is initialised, so concurrent calls do not interfere with each other.
 */
using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The factory of the calculators of the standard aggregate functions (OPC UA Part 13).
    /// </summary>
    public static class Aggregators
    {
        /// <summary>
        /// Creates the calculator of a standard aggregate function (an AggregatorFactory); null for
        /// any other aggregate.
        /// </summary>
        public static IAggregateCalculator CreateStandardCalculator(
            NodeId aggregateId,
            DateTime startTime,
            DateTime endTime,
            double processingInterval,
            bool stepped,
            AggregateConfiguration configuration)
        {
            // Walks the table in order, so the lookup cost grows with the table's length. This is
            // fine for a table of this size, but a dictionary would be needed if the table grew
            // large.
            foreach (KeyValuePair<NodeId, StandardAggregate> entry in s_standardAggregates)
            {
                // Uses NodeId's == operator, so whether two ids match is decided by NodeId and not
                // by this class. If several entries had equal keys, only the first one would ever
                // be used.
                if (entry.Key == aggregateId)
                {
                    // The calculator gets the caller's id rather than entry.Key, together with the
                    // StandardAggregate kind that selects its algorithm. The time range,
                    // processing interval, stepped flag and configuration are passed through
                    // unchanged. Example: the id ObjectIds.AggregateFunction_Total2 yields a
                    // calculator of kind StandardAggregate.Total2.
                    return new AggregateCalculator(aggregateId, entry.Value, startTime, endTime, processingInterval, stepped, configuration);
                }
            }

            // Null means the id is not a standard aggregate. AggregateManager.CreateCalculator
            // passes that null straight back to its caller as "not supported".
            return null;
        }

        /// <summary>
        /// Each pair links an aggregate function's ObjectIds node id to the StandardAggregate value
        /// that the calculator switches on. To support a new standard aggregate, add a pair here
        /// and register this factory under its id. An id that is in the table but never registered
        /// with AggregateManager is still reported as unsupported there.
        /// </summary>
        private static readonly KeyValuePair<NodeId, StandardAggregate>[] s_standardAggregates = new KeyValuePair<NodeId, StandardAggregate>[]
        {
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Interpolative, StandardAggregate.Interpolative),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Average, StandardAggregate.Average),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_TimeAverage, StandardAggregate.TimeAverage),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_TimeAverage2, StandardAggregate.TimeAverage2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Total, StandardAggregate.Total),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Total2, StandardAggregate.Total2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Minimum, StandardAggregate.Minimum),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Maximum, StandardAggregate.Maximum),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_MinimumActualTime, StandardAggregate.MinimumActualTime),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_MaximumActualTime, StandardAggregate.MaximumActualTime),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Range, StandardAggregate.Range),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Minimum2, StandardAggregate.Minimum2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Maximum2, StandardAggregate.Maximum2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_MinimumActualTime2, StandardAggregate.MinimumActualTime2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_MaximumActualTime2, StandardAggregate.MaximumActualTime2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Range2, StandardAggregate.Range2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_AnnotationCount, StandardAggregate.AnnotationCount),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Count, StandardAggregate.Count),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_DurationInStateZero, StandardAggregate.DurationInStateZero),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_DurationInStateNonZero, StandardAggregate.DurationInStateNonZero),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_NumberOfTransitions, StandardAggregate.NumberOfTransitions),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Start, StandardAggregate.Start),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_End, StandardAggregate.End),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_Delta, StandardAggregate.Delta),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_StartBound, StandardAggregate.StartBound),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_EndBound, StandardAggregate.EndBound),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_DeltaBounds, StandardAggregate.DeltaBounds),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_DurationGood, StandardAggregate.DurationGood),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_DurationBad, StandardAggregate.DurationBad),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_PercentGood, StandardAggregate.PercentGood),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_PercentBad, StandardAggregate.PercentBad),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_WorstQuality, StandardAggregate.WorstQuality),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_WorstQuality2, StandardAggregate.WorstQuality2),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_StandardDeviationSample, StandardAggregate.StandardDeviationSample),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_StandardDeviationPopulation, StandardAggregate.StandardDeviationPopulation),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_VarianceSample, StandardAggregate.VarianceSample),
            new KeyValuePair<NodeId, StandardAggregate>(ObjectIds.AggregateFunction_VariancePopulation, StandardAggregate.VariancePopulation)
        };
    }
}
