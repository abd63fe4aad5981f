namespace NormeTra.UaServer
{
    /// <summary>
    /// Standard condition state names.
    /// </summary>
    public static class ConditionStateNames
    {
        /// <summary>
        /// The condition is disabled.
        /// </summary>
        public const string Disabled = "Disabled";

        /// <summary>
        /// The condition is enabled.
        /// </summary>
        public const string Enabled = "Enabled";

        /// <summary>
        /// The condition is inactive.
        /// </summary>
        public const string Inactive = "Inactive";

        /// <summary>
        /// The condition is active.
        /// </summary>
        public const string Active = "Active";

        /// <summary>
        /// The condition has not yet been acknowledged.
        /// </summary>
        public const string Unacknowledged = "Unacknowledged";

        /// <summary>
        /// The condition has been acknowledged.
        /// </summary>
        public const string Acknowledged = "Acknowledged";

        /// <summary>
        /// The condition has not yet been confirmed.
        /// </summary>
        public const string Unconfirmed = "Unconfirmed";

        /// <summary>
        /// The condition has been confirmed.
        /// </summary>
        public const string Confirmed = "Confirmed";

        /// <summary>
        /// The condition is not in a suppressed state.
        /// </summary>
        public const string Unsuppressed = "Unsuppressed";

        /// <summary>
        /// The condition is in a suppressed state.
        /// </summary>
        public const string Suppressed = "Suppressed";

        #region AlarmStateNames
        /// <summary>
        /// The alarm is in the HighHigh state.
        /// </summary>
        public const string HighHighActive = "HighHighActive";

        /// <summary>
        /// The alarm is in the High state.
        /// </summary>
        public const string HighActive = "HighActive";

        /// <summary>
        /// The alarm is in the Low state.
        /// </summary>
        public const string LowActive = "LowActive";

        /// <summary>
        /// The alarm is in the LowLow state.
        /// </summary>
        public const string LowLowActive = "LowLowActive";
        #endregion
    }
}
