/*
 * Calculates one OPC UA aggregate result per processing interval from raw DataValues queued in
 * time order. QueueRawValue appends values to m_values. GetProcessedValue calculates the interval
 * that starts at m_intervalStart once a value at or after its end is queued, or at once when a
 * partial result is asked for, then moves m_intervalStart on by one interval and prunes m_values.
 * Calculate sorts the stored values into the one before the interval, those inside it and the
 * first one after it. From these it derives bounds, Good and Bad durations and an overall status,
 * then branches on the aggregate. Only QueueRawValue, GetProcessedValue and DropPastValues change
 * the shared list and interval start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The standard aggregate functions of OPC UA Part 13.
    /// </summary>
    internal enum StandardAggregate
    {
        /// <summary>
        /// Each member has its own case in the switch of Calculate.
        /// </summary>
        Interpolative, Average, TimeAverage, TimeAverage2, Total, Total2,
        Minimum, Maximum, MinimumActualTime, MaximumActualTime, Range,
        Minimum2, Maximum2, MinimumActualTime2, MaximumActualTime2, Range2,
        AnnotationCount, Count, DurationInStateZero, DurationInStateNonZero, NumberOfTransitions,
        Start, End, Delta, StartBound, EndBound, DeltaBounds,
        DurationGood, DurationBad, PercentGood, PercentBad, WorstQuality, WorstQuality2,
        StandardDeviationSample, StandardDeviationPopulation, VarianceSample, VariancePopulation
    }

    /// <summary>
    /// Calculates a standard aggregate (OPC UA Part 13) over the raw values queued in time order,
    /// one processing interval after another from the start time to the end time.
    /// </summary>
    /// <remarks>
    /// An interval is calculated once a value at or after its end is known (the end bound), or at
    /// once when a partial result is asked for. A raw value is Bad for the calculation if its
    /// status is Bad, or Uncertain with TreatUncertainAsBad. Within an interval a value holds from
    /// its timestamp to the next one (the value before the interval holds from its start). The
    /// result is Bad if the Bad part of the interval reaches PercentDataBad, Good if the Good part
    /// reaches PercentDataGood, else UncertainDataSubNormal. Results carry the start of their
    /// interval as timestamp, except Start, End and the *ActualTime aggregates, which keep the
    /// timestamp of the raw value they return. Intervals are calculated forward in time.
    /// </remarks>
    public class AggregateCalculator : IAggregateCalculator
    {
        #region Constructors
        /// <summary>
        /// Only the start and end times and the configuration are adjusted here. Every other
        /// argument is stored as given.
        /// </summary>
        internal AggregateCalculator(
            NodeId aggregateId,
            StandardAggregate aggregate,
            DateTime startTime,
            DateTime endTime,
            double processingInterval,
            bool stepped,
            AggregateConfiguration configuration)
        {
            AggregateId = aggregateId;
            m_aggregate = aggregate;
            // The two times are swapped when given in reverse, so m_startTime <= m_endTime holds.
            // For example, start T+60s and end T give the range T to T+60s. The intervals then
            // always move forward.
            m_startTime = (endTime < startTime) ? endTime : startTime;
            m_endTime = (endTime < startTime) ? startTime : endTime;
            m_processingInterval = processingInterval;
            m_stepped = stepped;
            // With no configuration, or one asking for server defaults, Uncertain counts as Bad
            // and both thresholds are 100%. An interval is then Bad only if all of it is Bad, Good
            // only if all of it is Good, and otherwise UncertainDataSubNormal. For example, 9 s
            // Good in 10 s is 90% Good, which gives UncertainDataSubNormal.
            m_configuration = (configuration != null && !configuration.UseServerCapabilitiesDefaults) ? configuration : new AggregateConfiguration() { TreatUncertainAsBad = true, PercentDataBad = 100, PercentDataGood = 100 };
            // The interval start only moves forward, by one interval for each result from
            // GetProcessedValue.
            m_intervalStart = m_startTime;
            m_values = new List<DataValue>();
        }
        #endregion

        #region IAggregateCalculator Members
        public NodeId AggregateId { get; private set; }

        /// <summary>
        /// The return value tells the caller whether to keep feeding values. A value is stored only
        /// if it is later than the last one stored, so m_values stays strictly ordered by
        /// timestamp.
        /// </summary>
        public bool QueueRawValue(DataValue value)
        {
            if (value == null)
            {
                return false;
            }

            // The source timestamp is used unless it is DateTime.MinValue; the server timestamp is
            // used in that case.
            DateTime timestamp = GetTimestamp(value);

            // values must come in time order; a value sampled again (the timestamp of the last one) is queued already.
            if (m_values.Count > 0 && timestamp <= GetTimestamp(m_values[m_values.Count - 1]))
            {
                // An older value is dropped and returns false. A value with the same timestamp as
                // the last one returns true, but it is not stored again, so the first value queued
                // for that timestamp is the one used.
                return timestamp == GetTimestamp(m_values[m_values.Count - 1]);
            }

            m_values.Add(value);
            // A value at or after the end time is still stored, because it serves as the end
            // bound. With end T+60s, a value at T+60s is stored and returns false, which tells the
            // caller that the range is covered.
            return timestamp < m_endTime;
        }

        /// <summary>
        /// Produces at most one interval per call. The caller calls again to get the following
        /// intervals.
        /// </summary>
        public DataValue GetProcessedValue(bool returnPartial)
        {
            // Once the interval start reaches the end time, every interval has been produced and
            // each further call returns null.
            if (m_intervalStart >= m_endTime)
            {
                return null;
            }

            DateTime intervalEnd = GetIntervalEnd();

            // An interval is complete when the newest stored value lies at or after its end, so
            // nothing queued later can still fall inside it. For interval [0 s, 10 s), a newest
            // value at 10 s completes it; one at 9.9 s does not.
            bool complete = m_values.Count > 0 && GetTimestamp(m_values[m_values.Count - 1]) >= intervalEnd;

            if (!complete && !returnPartial)
            {
                return null;
            }

            DataValue result = Calculate(m_intervalStart, intervalEnd);

            // The interval must advance before DropPastValues, because the pruning keeps values
            // relative to the new interval start.
            m_intervalStart = intervalEnd;
            DropPastValues();

            return result;
        }

        /// <summary>
        /// Uses the same interval end as GetProcessedValue, so a true result means the clock has
        /// passed the interval that is waiting to be calculated.
        /// </summary>
        public bool HasEndTimePassed(DateTime currentTime)
        {
            return m_intervalStart < m_endTime && currentTime >= GetIntervalEnd();
        }
        #endregion

        #region Interpolation
        /// <summary>
        /// The value at a time from the value before it (held until the next one).
        /// </summary>
        public static DataValue SteppedInterpolate(DateTime time, DataValue prior)
        {
            // Without a usable value before the time, the result is BadNoData with no historian
            // bits.
            if (prior == null || prior.StatusCode.IsBad())
            {
                return CreateValue(Variant.Null, StatusCodes.BadNoData, 0, time);
            }

            // Keeps only the CodeBits of the prior status, so CreateValue can add the info type
            // and the Interpolated bit to it.
            return CreateValue(prior.WrappedValue, prior.StatusCode.CodeBits, Interpolated, time);
        }

        /// <summary>
        /// The value at a time on the line through the values before and after it; a value that is
        /// not a number is held (stepped), and without a Good or Uncertain value after it the
        /// value before is held with the status UncertainDataSubNormal.
        /// </summary>
        public static DataValue SlopedInterpolate(DateTime time, DataValue prior, DataValue next)
        {
            // A missing or Bad prior value cannot be held or sloped, so the result is BadNoData.
            if (prior == null || prior.StatusCode.IsBad())
            {
                return CreateValue(Variant.Null, StatusCodes.BadNoData, 0, time);
            }

            // With no usable value after the time, the prior value is held and marked Uncertain.
            if (next == null || next.StatusCode.IsBad())
            {
                return CreateValue(prior.WrappedValue, StatusCodes.UncertainDataSubNormal, Interpolated, time);
            }

            DateTime priorTime = GetTimestamp(prior);
            DateTime nextTime = GetTimestamp(next);

            // A value that is not a number cannot be sloped. Equal timestamps would divide by
            // zero. In both cases the prior value is held instead.
            if (!IsNumber(prior.Value) || !IsNumber(next.Value) || nextTime == priorTime)
            {
                return SteppedInterpolate(time, prior);
            }

            double y1 = ToDouble(prior.Value);
            double y2 = ToDouble(next.Value);
            // Linear interpolation on milliseconds. For example, 10 at 0 s and 20 at 4 s give 10 +
            // 10 × 1000 / 4000 = 12.5 at 1 s. For an int prior value, FromDouble then rounds this
            // to 12.
            double y = y1 + (y2 - y1) * (time - priorTime).TotalMilliseconds / (nextTime - priorTime).TotalMilliseconds;

            // The result is Good only when both neighbours are Good. An Uncertain neighbour that
            // still passed the checks makes it UncertainDataSubNormal.
            uint code = (prior.StatusCode.IsGood() && next.StatusCode.IsGood()) ? StatusCodes.Good : StatusCodes.UncertainDataSubNormal;

            return CreateValue(new Variant(FromDouble(y, prior.Value)), code, Interpolated, time);
        }
        #endregion

        #region Calculation
        /// <summary>
        /// Calculates the aggregate for the interval [start, end).
        /// </summary>
        private DataValue Calculate(DateTime start, DateTime end)
        {
            // An interval shorter than the processing interval is marked Partial. For example,
            // start 0, end 25 s and interval 10 s give [20 s, 25 s) as 5000 ms < 10000 ms. With a
            // non-positive interval the whole range is one interval, which is never Partial.
            uint partial = (m_processingInterval > 0 && (end - start).TotalMilliseconds < m_processingInterval) ? Partial : 0;

            DataValue prior = null;
            DataValue next = null;
            List<DataValue> values = new List<DataValue>();

            // m_values is in time order. So prior ends as the last value before the interval, and
            // next is the first value at or after its end.
            foreach (DataValue value in m_values)
            {
                DateTime timestamp = GetTimestamp(value);

                if (timestamp < start)
                {
                    prior = value;
                }
                else if (timestamp < end)
                {
                    values.Add(value);
                }
                else if (next == null)
                {
                    next = value;
                }
            }

            // the raw value that holds at the start of the interval.
            DataValue startBound = (values.Count > 0 && GetTimestamp(values[0]) == start) ? values[0] : prior;

            // the simple bounds: the values at the start and at the end of the interval from the raw
            // values around them (stepped or sloped).
            DataValue startValue = SimpleBound(start, startBound, (values.Count > 0) ? values[0] : next);
            // The value holding at the end is the last raw value in the interval, or the prior
            // value if the interval has none. It is sloped towards next when the calculator is not
            // stepped.
            DataValue endValue = SimpleBound(end, (values.Count > 0) ? values[values.Count - 1] : prior, next);

            double goodTime;
            double badTime;
            // The Good and Bad times come from the raw values as they are held across the
            // interval, not from the interpolated bounds.
            GetDurations(start, end, startBound, values, out goodTime, out badTime);

            double total = (end - start).TotalMilliseconds;
            // hasData counts only a value holding inside the interval. A next value alone leaves
            // the status BadNoData.
            uint status = GetStatus(goodTime, badTime, total, prior != null || values.Count > 0);

            // Only the values inside the interval, filtered by IsGoodValue; the prior value is not
            // included.
            List<DataValue> good = values.FindAll(IsGoodValue);

            switch (m_aggregate)
            {
                case StandardAggregate.Interpolative:
                {
                    // Ignores the interval's values and status. The result is the value at the
                    // interval start, interpolated from all stored Good values, including those
                    // kept before the interval.
                    DataValue value = InterpolatedBound(start);

                    if (!value.StatusCode.IsBad() && partial != 0)
                    {
                        // Adds the Partial bit to the code already returned, which may carry the
                        // Interpolated bit.
                        value.StatusCode = new StatusCode(value.StatusCode.Code | InfoTypeDataValue | partial);
                    }

                    return value;
                }

                case StandardAggregate.Average:
                {
                    List<double> numbers = ToNumbers(good);
                    // A plain mean of the Good numeric values, not weighted by time. For example,
                    // 2, 4 and 9 give 5.
                    return (numbers.Count == 0) ? NoData(start) : Result(Sum(numbers) / numbers.Count, status, Calculated | partial, start);
                }

                case StandardAggregate.TimeAverage:
                case StandardAggregate.Total:
                {
                    double span;
                    // The integral is in value × ms. Total divides it by 1000, giving value ×
                    // seconds; TimeAverage divides it by the time covered. For example, sloped
                    // from 10 at the start to 20 at the end of a 10 s interval gives 15 × 10000 =
                    // 150000, so the TimeAverage is 15 and the Total is 150.
                    double integral = IntegrateInterpolated(start, end, good, out span);

                    if (span <= 0)
                    {
                        return NoData(start);
                    }

                    double result = (m_aggregate == StandardAggregate.Total) ? integral / 1000 : integral / span;
                    return Result(result, status, Calculated | partial, start);
                }

                case StandardAggregate.TimeAverage2:
                case StandardAggregate.Total2:
                {
                    double span;
                    // These variants integrate only the Good segments, so Bad or unknown time
                    // affects neither the integral nor the span.
                    double integral = IntegrateGoodRegions(start, end, startBound, next, values, out span);

                    if (span <= 0)
                    {
                        return NoData(start);
                    }

                    double result = (m_aggregate == StandardAggregate.Total2) ? integral / 1000 : integral / span;
                    return Result(result, status, Calculated | partial, start);
                }

                case StandardAggregate.Minimum:
                case StandardAggregate.Maximum:
                case StandardAggregate.MinimumActualTime:
                case StandardAggregate.MaximumActualTime:
                case StandardAggregate.Minimum2:
                case StandardAggregate.Maximum2:
                case StandardAggregate.MinimumActualTime2:
                case StandardAggregate.MaximumActualTime2:
                {
                    // The "2" variants also consider the value at the interval start. The
                    // ActualTime variants return the timestamp of the extreme value rather than
                    // the interval start.
                    bool withBound = m_aggregate == StandardAggregate.Minimum2 || m_aggregate == StandardAggregate.Maximum2 || m_aggregate == StandardAggregate.MinimumActualTime2 || m_aggregate == StandardAggregate.MaximumActualTime2;
                    bool maximum = m_aggregate == StandardAggregate.Maximum || m_aggregate == StandardAggregate.MaximumActualTime || m_aggregate == StandardAggregate.Maximum2 || m_aggregate == StandardAggregate.MaximumActualTime2;
                    bool actualTime = m_aggregate == StandardAggregate.MinimumActualTime || m_aggregate == StandardAggregate.MaximumActualTime || m_aggregate == StandardAggregate.MinimumActualTime2 || m_aggregate == StandardAggregate.MaximumActualTime2;

                    // startValue is the simple bound at the interval start, stepped or sloped from
                    // the raw value before it. It is added only when that raw value lies before
                    // the interval.
                    List<DataValue> candidates = WithStartBound(good, startBound, startValue, withBound);
                    int count;
                    // count is the number of candidates that tie at the extreme value.
                    DataValue extreme = FindExtreme(candidates, maximum, out count);

                    if (extreme == null)
                    {
                        return NoData(start);
                    }

                    if (actualTime)
                    {
                        DateTime timestamp = (GetTimestamp(extreme) < start) ? start : GetTimestamp(extreme);
                        // ActualTime results have no Calculated bit. MultiValue is set when the
                        // extreme value occurs more than once, and the timestamp is that of the
                        // first occurrence.
                        return CreateValue(extreme.WrappedValue, status, ((count > 1) ? MultiValue : 0) | partial, timestamp);
                    }

                    return CreateValue(extreme.WrappedValue, status, Calculated | partial, start);
                }

                case StandardAggregate.Range:
                case StandardAggregate.Range2:
                {
                    List<DataValue> candidates = WithStartBound(good, startBound, startValue, m_aggregate == StandardAggregate.Range2);
                    int count;
                    DataValue minimum = FindExtreme(candidates, false, out count);
                    // Both calls see the same candidates, so maximum is null only when minimum is
                    // null too.
                    DataValue maximum = FindExtreme(candidates, true, out count);

                    if (minimum == null)
                    {
                        return NoData(start);
                    }

                    // For example, Good values 3, 8 and 5 give a range of 8 - 3 = 5.
                    return Result(ToDouble(maximum.Value) - ToDouble(minimum.Value), status, Calculated | partial, start);
                }

                case StandardAggregate.AnnotationCount:
                {
                    // the raw values carry no annotations.
                    return CreateValue(new Variant(0), StatusCodes.Good, Calculated | partial, start);
                }

                case StandardAggregate.Count:
                {
                    // NoData only when nothing holds in the interval. A prior value with no values
                    // inside the interval gives a count of 0.
                    if (prior == null && values.Count == 0)
                    {
                        return NoData(start);
                    }

                    return CreateValue(new Variant(good.Count), status, Calculated | partial, start);
                }

                case StandardAggregate.DurationInStateZero:
                case StandardAggregate.DurationInStateNonZero:
                {
                    double zero;
                    double nonZero;

                    // False when no Good numeric or boolean value holds in any part of the
                    // interval.
                    if (!GetStateDurations(start, end, startBound, values, out zero, out nonZero))
                    {
                        return NoData(start);
                    }

                    double duration = (m_aggregate == StandardAggregate.DurationInStateZero) ? zero : nonZero;
                    return Result(duration, status, Calculated | partial, start);
                }

                case StandardAggregate.NumberOfTransitions:
                {
                    // the value holding at the start counts as the state the first change is from.
                    List<DataValue> sequence = WithStartBound(good, startBound, startBound, true);

                    // The sequence is empty only when there is no Good value inside the interval
                    // and no Good start bound.
                    if (sequence.Count == 0)
                    {
                        return NoData(start);
                    }

                    int transitions = 0;

                    // Object.Equals compares boxed values, so an int 1 and a double 1.0 count as
                    // different. For example, the sequence 0, 1, 1, 0 gives 2 transitions.
                    for (int ii = 1; ii < sequence.Count; ii++)
                    {
                        if (!Object.Equals(sequence[ii].Value, sequence[ii - 1].Value))
                        {
                            transitions++;
                        }
                    }

                    return CreateValue(new Variant(transitions), status, Calculated | partial, start);
                }

                case StandardAggregate.Start:
                case StandardAggregate.End:
                {
                    // Uses the first or last raw value inside the interval, whatever its status.
                    // The raw CodeBits and timestamp are kept, and the Calculated bit is not
                    // added.
                    if (values.Count == 0)
                    {
                        return NoData(start);
                    }

                    DataValue raw = (m_aggregate == StandardAggregate.Start) ? values[0] : values[values.Count - 1];
                    return CreateValue(raw.WrappedValue, raw.StatusCode.CodeBits, partial, GetTimestamp(raw));
                }

                case StandardAggregate.StartBound:
                case StandardAggregate.EndBound:
                {
                    // These are the simple bounds from the raw neighbours, not the Good-only
                    // interpolation used by Interpolative.
                    DataValue bound = (m_aggregate == StandardAggregate.StartBound) ? startValue : endValue;

                    if (bound == null || bound.StatusCode.IsBad())
                    {
                        return NoData(start);
                    }

                    // Keeps the full code of the bound, including any Interpolated bit set by
                    // SteppedInterpolate or SlopedInterpolate.
                    return CreateValue(bound.WrappedValue, bound.StatusCode.Code, partial, start);
                }

                case StandardAggregate.Delta:
                {
                    // Last Good number minus first Good number inside the interval. For example, 5
                    // then 12 gives 7, and a single value gives 0.
                    List<DataValue> numbers = good.FindAll(v => IsNumber(v.Value));

                    if (numbers.Count == 0)
                    {
                        return NoData(start);
                    }

                    return Result(ToDouble(numbers[numbers.Count - 1].Value) - ToDouble(numbers[0].Value), status, Calculated | partial, start);
                }

                case StandardAggregate.DeltaBounds:
                {
                    // Both bounds must be numbers that count as Good. The status comes from the
                    // two bounds, not from the interval status.
                    if (startValue == null || endValue == null || !IsGoodValue(startValue) || !IsGoodValue(endValue) || !IsNumber(startValue.Value) || !IsNumber(endValue.Value))
                    {
                        return NoData(start);
                    }

                    uint code = (startValue.StatusCode.IsGood() && endValue.StatusCode.IsGood()) ? StatusCodes.Good : StatusCodes.UncertainDataSubNormal;
                    return Result(ToDouble(endValue.Value) - ToDouble(startValue.Value), code, Calculated | partial, start);
                }

                case StandardAggregate.DurationGood:
                    // Duration and percentage results are always Good, because they describe the
                    // quality itself.
                    return Result(goodTime, StatusCodes.Good, Calculated | partial, start);

                case StandardAggregate.DurationBad:
                    return Result(badTime, StatusCodes.Good, Calculated | partial, start);

                case StandardAggregate.PercentGood:
                    // For example, 7.5 s Good in a 10 s interval gives 75.
                    return Result((total > 0) ? 100 * goodTime / total : 0, StatusCodes.Good, Calculated | partial, start);

                case StandardAggregate.PercentBad:
                    return Result((total > 0) ? 100 * badTime / total : 0, StatusCodes.Good, Calculated | partial, start);

                case StandardAggregate.WorstQuality:
                case StandardAggregate.WorstQuality2:
                {
                    // All raw values inside the interval, whatever their status. WorstQuality2
                    // also includes the value holding at the start.
                    List<DataValue> candidates = new List<DataValue>(values);

                    if (m_aggregate == StandardAggregate.WorstQuality2 && startBound != null && !candidates.Contains(startBound))
                    {
                        candidates.Insert(0, startBound);
                    }

                    if (candidates.Count == 0)
                    {
                        return NoData(start);
                    }

                    StatusCode worst = candidates[0].StatusCode;

                    foreach (DataValue candidate in candidates)
                    {
                        // Bad outranks Uncertain, which outranks Good. Among values of equal
                        // severity, the first one found is kept.
                        if (Severity(candidate.StatusCode) > Severity(worst))
                        {
                            worst = candidate.StatusCode;
                        }
                    }

                    // The result value is the worst StatusCode itself, reduced to its CodeBits.
                    return CreateValue(new Variant(new StatusCode(worst.CodeBits)), StatusCodes.Good, Calculated | partial, start);
                }

                case StandardAggregate.StandardDeviationSample:
                case StandardAggregate.StandardDeviationPopulation:
                case StandardAggregate.VarianceSample:
                case StandardAggregate.VariancePopulation:
                {
                    bool sample = m_aggregate == StandardAggregate.StandardDeviationSample || m_aggregate == StandardAggregate.VarianceSample;
                    List<double> numbers = ToNumbers(good);

                    // The sample formulas divide by n - 1, so they need at least two values.
                    if (numbers.Count < (sample ? 2 : 1))
                    {
                        return NoData(start);
                    }

                    double mean = Sum(numbers) / numbers.Count;
                    double squares = 0;

                    foreach (double number in numbers)
                    {
                        squares += (number - mean) * (number - mean);
                    }

                    // For example, 2, 4, 4, 4, 5, 5, 7 and 9 have a mean of 5 and squares summing
                    // to 32. That gives a population variance of 4 (deviation 2) and a sample
                    // variance of 32 / 7.
                    double variance = squares / (sample ? numbers.Count - 1 : numbers.Count);
                    bool deviation = m_aggregate == StandardAggregate.StandardDeviationSample || m_aggregate == StandardAggregate.StandardDeviationPopulation;

                    return Result(deviation ? Math.Sqrt(variance) : variance, status, Calculated | partial, start);
                }
            }

            // Reached by no member of StandardAggregate, since each case above returns.
            return NoData(start);
        }

        /// <summary>
        /// The Good and Bad parts (ms) of the interval; a part without any value counts as Bad.
        /// </summary>
        private void GetDurations(DateTime start, DateTime end, DataValue startBound, List<DataValue> values, out double goodTime, out double badTime)
        {
            DateTime[] times;
            DataValue[] held;
            // Segments follow the raw values in time order. A segment whose held value is null,
            // because nothing holds before the first value, counts as Bad.
            GetSegments(start, end, startBound, values, out times, out held);

            goodTime = 0;
            badTime = 0;

            for (int ii = 0; ii < held.Length; ii++)
            {
                // For example, in a 10 s interval with no prior value and a first Good value at 4
                // s, 4000 ms is Bad and 6000 ms is Good.
                double length = (times[ii + 1] - times[ii]).TotalMilliseconds;

                if (held[ii] != null && IsGoodValue(held[ii]))
                {
                    goodTime += length;
                }
                else
                {
                    badTime += length;
                }
            }
        }

        /// <summary>
        /// Splits the interval at the raw values: segment ii runs from times[ii] to times[ii + 1]
        /// and holds the value held[ii] (null where no value is known).
        /// </summary>
        private static void GetSegments(DateTime start, DateTime end, DataValue startBound, List<DataValue> values, out DateTime[] times, out DataValue[] held)
        {
            // times always has one entry more than held, since the interval end closes the last
            // segment.
            List<DateTime> segmentTimes = new List<DateTime>();
            List<DataValue> segmentValues = new List<DataValue>();

            segmentTimes.Add(start);
            segmentValues.Add(startBound);

            foreach (DataValue value in values)
            {
                DateTime timestamp = GetTimestamp(value);

                // A value at the time where the current segment starts replaces its held value, so
                // no segment has zero length. Because queued timestamps are strictly increasing,
                // this happens when the first value lies exactly at the interval start.
                if (timestamp == segmentTimes[segmentTimes.Count - 1])
                {
                    segmentValues[segmentValues.Count - 1] = value;
                    continue;
                }

                segmentTimes.Add(timestamp);
                segmentValues.Add(value);
            }

            segmentTimes.Add(end);
            times = segmentTimes.ToArray();
            held = segmentValues.ToArray();
        }

        private uint GetStatus(double goodTime, double badTime, double total, bool hasData)
        {
            // Without any data the status is BadNoData. An interval of zero length that has data
            // is Good.
            if (!hasData || total <= 0)
            {
                return hasData ? StatusCodes.Good : StatusCodes.BadNoData;
            }

            // Bad is tested first, so Bad wins when both thresholds are met. For example, with
            // PercentDataBad 50, 6 s Bad in 10 s is 60%, which gives Bad.
            if (100 * badTime / total >= m_configuration.PercentDataBad)
            {
                return StatusCodes.Bad;
            }

            if (100 * goodTime / total >= m_configuration.PercentDataGood)
            {
                return StatusCodes.Good;
            }

            return StatusCodes.UncertainDataSubNormal;
        }

        /// <summary>
        /// The value at a time interpolated from the Good values around it (extrapolated from the
        /// ones before it if none follows).
        /// </summary>
        private DataValue InterpolatedBound(DateTime time)
        {
            // before and beforeThat end as the last two Good values before the time, and after is
            // the first Good value after it. A Good value exactly at the time is returned at once,
            // without the Interpolated bit.
            DataValue before = null;
            DataValue beforeThat = null;
            DataValue after = null;

            foreach (DataValue value in m_values)
            {
                if (!IsGoodValue(value))
                {
                    continue;
                }

                DateTime timestamp = GetTimestamp(value);

                if (timestamp == time)
                {
                    return CreateValue(value.WrappedValue, value.StatusCode.CodeBits, 0, time);
                }

                if (timestamp < time)
                {
                    beforeThat = before;
                    before = value;
                }
                else
                {
                    after = value;
                    break;
                }
            }

            if (after == null)
            {
                // Sloped extrapolation needs two Good values before the time, the
                // UseSlopedExtrapolation setting, and a calculator that is not stepped.
                if (m_configuration.UseSlopedExtrapolation && !m_stepped && beforeThat != null)
                {
                    // The line through the last two Good values is carried past the second one.
                    // For example, 10 at 0 s and 20 at 10 s give 25 at 15 s.
                    DataValue extrapolated = SlopedInterpolate(time, beforeThat, before);
                    extrapolated.StatusCode = new StatusCode(StatusCodes.UncertainDataSubNormal | InfoTypeDataValue | Interpolated);
                    return extrapolated;
                }

                DataValue held = SteppedInterpolate(time, before);

                // Without any Good value before the time, the held result stays BadNoData.
                if (before != null)
                {
                    held.StatusCode = new StatusCode(StatusCodes.UncertainDataSubNormal | InfoTypeDataValue | Interpolated);
                }

                return held;
            }

            return m_stepped ? SteppedInterpolate(time, before) : SlopedInterpolate(time, before, after);
        }

        /// <summary>
        /// The value at a time from the raw value holding then and the one after it (whatever their
        /// status); null if no value holds then.
        /// </summary>
        private DataValue SimpleBound(DateTime time, DataValue before, DataValue after)
        {
            // Unlike InterpolatedBound, this uses the raw neighbours whatever their status.
            // SteppedInterpolate and SlopedInterpolate still turn a Bad value before the time into
            // BadNoData.
            if (before == null)
            {
                return null;
            }

            if (GetTimestamp(before) == time)
            {
                return before;
            }

            return m_stepped ? SteppedInterpolate(time, before) : SlopedInterpolate(time, before, after);
        }

        /// <summary>
        /// The integral (value x ms) from the interpolated value at the start through the Good
        /// values to the interpolated value at the end, stepped or sloped; span is the time covered.
        /// </summary>
        private double IntegrateInterpolated(DateTime start, DateTime end, List<DataValue> good, out double span)
        {
            // points run from the start bound (if not Bad) through the Good numbers to the end
            // bound (if not Bad). The span is the time from the first point to the last, so it
            // shrinks when a bound is Bad.
            List<DataValue> points = new List<DataValue>();

            DataValue startValue = InterpolatedBound(start);

            if (!startValue.StatusCode.IsBad())
            {
                points.Add(startValue);
            }

            foreach (DataValue value in good)
            {
                // Values exactly at the start are skipped, because InterpolatedBound already
                // returned such a value as the start bound.
                if (IsNumber(value.Value) && GetTimestamp(value) > start)
                {
                    points.Add(value);
                }
            }

            DataValue endValue = InterpolatedBound(end);

            // The end value is added only when it would not duplicate the time of the last point.
            if (!endValue.StatusCode.IsBad() && (points.Count == 0 || GetTimestamp(points[points.Count - 1]) < end))
            {
                points.Add(endValue);
            }

            span = 0;
            double integral = 0;

            for (int ii = 1; ii < points.Count; ii++)
            {
                double length = (GetTimestamp(points[ii]) - GetTimestamp(points[ii - 1])).TotalMilliseconds;
                double y1 = ToDouble(points[ii - 1].Value);
                double y2 = ToDouble(points[ii].Value);

                // Stepped integration holds the left value; sloped integration uses the trapezoid.
                // For example, stepped from 10 at the start, then 30 at 4 s, to the end at 10 s
                // gives 10 × 4000 + 30 × 6000 = 220000, so a TimeAverage of 22.
                integral += m_stepped ? y1 * length : (y1 + y2) / 2 * length;
                span += length;
            }

            return integral;
        }

        /// <summary>
        /// The integral (value x ms) over the Good parts of the interval only, each part stepped or
        /// sloped towards the value after it; span is the Good time.
        /// </summary>
        private double IntegrateGoodRegions(DateTime start, DateTime end, DataValue startBound, DataValue next, List<DataValue> values, out double span)
        {
            DateTime[] times;
            DataValue[] held;
            GetSegments(start, end, startBound, values, out times, out held);

            span = 0;
            double integral = 0;

            for (int ii = 0; ii < held.Length; ii++)
            {
                // Segments that are unknown, Bad or not numeric add neither area nor time.
                if (held[ii] == null || !IsGoodValue(held[ii]) || !IsNumber(held[ii].Value))
                {
                    continue;
                }

                double length = (times[ii + 1] - times[ii]).TotalMilliseconds;
                double y1 = ToDouble(held[ii].Value);
                double y2 = y1;

                // The last segment slopes towards the first value after the interval. Any other
                // segment slopes towards the value of the next segment.
                DataValue following = (ii + 1 < held.Length) ? held[ii + 1] : next;

                if (!m_stepped && following != null && IsGoodValue(following) && IsNumber(following.Value))
                {
                    // The line runs through the held raw value at its own timestamp, so for the
                    // start bound it starts before the interval. For example, 0 at -2 s and 20 at
                    // 8 s give 4 at the start and 20 at 8 s, which is 12 × 8000 = 96000.
                    // FromDouble rounds these bound values to the raw type.
                    y1 = ToDouble(SlopedInterpolate(times[ii], held[ii], following).Value);
                    y2 = ToDouble(SlopedInterpolate(times[ii + 1], held[ii], following).Value);
                }

                integral += (y1 + y2) / 2 * length;
                span += length;
            }

            return integral;
        }

        /// <summary>
        /// The Good time (ms) the value was zero and not zero (stepped).
        /// </summary>
        private bool GetStateDurations(DateTime start, DateTime end, DataValue startBound, List<DataValue> values, out double zero, out double nonZero)
        {
            DateTime[] times;
            DataValue[] held;
            GetSegments(start, end, startBound, values, out times, out held);

            zero = 0;
            nonZero = 0;
            bool found = false;

            for (int ii = 0; ii < held.Length; ii++)
            {
                if (held[ii] == null || !IsGoodValue(held[ii]) || !(IsNumber(held[ii].Value) || held[ii].Value is bool))
                {
                    continue;
                }

                double length = (times[ii + 1] - times[ii]).TotalMilliseconds;
                found = true;

                // Unknown and Bad time counts as neither zero nor non-zero.
                if (ToDouble(held[ii].Value) == 0)
                {
                    zero += length;
                }
                else
                {
                    nonZero += length;
                }
            }

            return found;
        }
        #endregion

        #region Private Methods
        private DateTime GetIntervalEnd()
        {
            // The last interval runs to the end time even when it is shorter. For example, start
            // 0, end 25 s and interval 10 s give ends at 10 s, 20 s and then 25 s. A non-positive
            // interval makes the whole range one interval.
            if (m_processingInterval <= 0 || (m_endTime - m_intervalStart).TotalMilliseconds <= m_processingInterval)
            {
                return m_endTime;
            }

            return m_intervalStart.AddMilliseconds(m_processingInterval);
        }

        /// <summary>
        /// Forgets the values before the current interval except those still needed as bounds:
        /// the last one before it and the last Good one.
        /// </summary>
        private void DropPastValues()
        {
            // Index of the last stored value before the new interval start. It stays -1 when there
            // is none.
            int lastBefore = -1;

            for (int ii = 0; ii < m_values.Count && GetTimestamp(m_values[ii]) < m_intervalStart; ii++)
            {
                lastBefore = ii;
            }

            int keepFrom = lastBefore;

            // Walks back to the last Good value at or before that index, which is the one
            // InterpolatedBound would use as before.
            while (keepFrom >= 0 && !IsGoodValue(m_values[keepFrom]))
            {
                keepFrom--;
            }

            // two Good values before the interval are kept for sloped extrapolation.
            for (int ii = keepFrom - 1; ii >= 0; ii--)
            {
                if (IsGoodValue(m_values[ii]))
                {
                    keepFrom = ii;
                    break;
                }
            }

            // With no Good value before the interval, only the values from the last one before it
            // are kept. If there is no value before the interval, nothing is removed.
            if (keepFrom < 0)
            {
                keepFrom = lastBefore;
            }

            // For example, with G0, G1, B2, G3 and B4 all before the interval, lastBefore is 4,
            // keepFrom becomes 3 and then 1. Only G0 is removed, which keeps B4 as prior, G3 as
            // before and G1 for extrapolation.
            if (keepFrom > 0)
            {
                m_values.RemoveRange(0, keepFrom);
            }
        }

        /// <summary>
        /// A value counts as Good unless it is Bad, or it is Uncertain and the configuration treats
        /// Uncertain as Bad.
        /// </summary>
        private bool IsGoodValue(DataValue value)
        {
            if (value.StatusCode.IsBad())
            {
                return false;
            }

            return !(value.StatusCode.IsUncertain() && m_configuration.TreatUncertainAsBad);
        }

        /// <summary>
        /// The Good values of the interval, preceded by the bound given when the raw value holding at
        /// the start lies before the interval.
        /// </summary>
        private List<DataValue> WithStartBound(List<DataValue> good, DataValue startBound, DataValue bound, bool withBound)
        {
            // The bound is added only when the raw value holding at the start is not already among
            // the Good values, which is the case when it lies before the interval. A bound that is
            // not Good for the calculation is never added.
            List<DataValue> candidates = new List<DataValue>(good);

            if (withBound && startBound != null && bound != null && IsGoodValue(bound) && !candidates.Contains(startBound))
            {
                candidates.Insert(0, bound);
            }

            return candidates;
        }

        /// <summary>
        /// Values that are not numbers are skipped, and null is returned when none is left. A value
        /// replaces the extreme only when it is strictly greater (or smaller), so ties keep the
        /// first one. For example, the maximum of 3, 7, 7 and 5 is the first 7, with count 2.
        /// </summary>
        private static DataValue FindExtreme(List<DataValue> values, bool maximum, out int count)
        {
            DataValue extreme = null;
            count = 0;

            foreach (DataValue value in values)
            {
                if (!IsNumber(value.Value))
                {
                    continue;
                }

                if (extreme == null)
                {
                    extreme = value;
                    count = 1;
                    continue;
                }

                double difference = ToDouble(value.Value) - ToDouble(extreme.Value);

                if (difference == 0)
                {
                    count++;
                }
                else if ((difference > 0) == maximum)
                {
                    extreme = value;
                    count = 1;
                }
            }

            return extreme;
        }

        /// <summary>
        /// Drops values that are not numbers, so the averages and variances count only numeric
        /// values.
        /// </summary>
        private static List<double> ToNumbers(List<DataValue> values)
        {
            List<double> numbers = new List<double>();

            foreach (DataValue value in values)
            {
                if (IsNumber(value.Value))
                {
                    numbers.Add(ToDouble(value.Value));
                }
            }

            return numbers;
        }

        private static double Sum(List<double> numbers)
        {
            double sum = 0;

            foreach (double number in numbers)
            {
                sum += number;
            }

            return sum;
        }

        private static int Severity(StatusCode statusCode)
        {
            // Maps each status to a rank (Bad 2, Uncertain 1, Good 0), so statuses can be compared
            // as numbers.
            return statusCode.IsBad() ? 2 : (statusCode.IsUncertain() ? 1 : 0);
        }

        private static DateTime GetTimestamp(DataValue value)
        {
            // DateTime.MinValue marks a source timestamp that was not set.
            return (value.SourceTimestamp != DateTime.MinValue) ? value.SourceTimestamp : value.ServerTimestamp;
        }

        private static bool IsNumber(object value)
        {
            // Only the numeric CLR types pass. Booleans, strings and other values are held or
            // skipped rather than converted.
            return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        private static double ToDouble(object value)
        {
            // Converts with the invariant culture, so the result does not depend on the server's
            // regional settings.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts an interpolated number back to the type of the raw value (integers rounded).
        /// </summary>
        private static object FromDouble(double value, object template)
        {
            // Floating-point results keep their fraction. Integer types are rounded with
            // Math.Round, which rounds halves to even: 12.5 becomes 12 and 13.5 becomes 14.
            if (template is float || template is double || template is decimal)
            {
                return Convert.ChangeType(value, template.GetType(), CultureInfo.InvariantCulture);
            }

            return Convert.ChangeType(Math.Round(value), template.GetType(), CultureInfo.InvariantCulture);
        }

        private static DataValue NoData(DateTime timestamp)
        {
            // BadNoData with no historian bits, stamped at the given time (the interval start
            // where Calculate uses it).
            return CreateValue(Variant.Null, StatusCodes.BadNoData, 0, timestamp);
        }

        private static DataValue Result(double value, uint code, uint bits, DateTime timestamp)
        {
            // Wraps a numeric result as a double Variant.
            return CreateValue(new Variant(value), code, bits, timestamp);
        }

        /// <summary>
        /// Creates a result; historian bits are set with the info type DataValue.
        /// </summary>
        private static DataValue CreateValue(Variant value, uint code, uint bits, DateTime timestamp)
        {
            // Both timestamps are set to the result time. With no bits, the code is stored
            // unchanged, without the info type.
            return new DataValue(value)
            {
                StatusCode = new StatusCode((bits != 0) ? (code | InfoTypeDataValue | bits) : code),
                SourceTimestamp = timestamp,
                ServerTimestamp = timestamp
            };
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// The historian bits below are OR'd into a result code only together with
        /// InfoTypeDataValue, as CreateValue does.
        /// </summary>
        private const uint InfoTypeDataValue = 0x00000400;
        private const uint Calculated = 0x00000001;
        private const uint Interpolated = 0x00000002;
        private const uint Partial = 0x00000004;
        private const uint MultiValue = 0x00000010;

        private readonly StandardAggregate m_aggregate;
        private readonly DateTime m_startTime;
        private readonly DateTime m_endTime;
        private readonly double m_processingInterval;
        private readonly bool m_stepped;
        private readonly AggregateConfiguration m_configuration;
        /// <summary>
        /// Strictly ordered by timestamp. Holds the values from the current interval onwards, plus
        /// the earlier values DropPastValues keeps as bounds.
        /// </summary>
        private readonly List<DataValue> m_values;
        /// <summary>
        /// Always between m_startTime and m_endTime. It starts at m_startTime and is moved only by
        /// GetProcessedValue.
        /// </summary>
        private DateTime m_intervalStart;
        #endregion
    }
}
