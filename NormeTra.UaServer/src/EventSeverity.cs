namespace NormeTra.UaServer
{
    /// <summary>
    /// Constants for some interesting areas within the severity range.
    /// </summary>
    public enum EventSeverity : int
    {
        /// <summary>
        /// The maximum severity for an event.
        /// </summary>
        Max = 1000,

        /// <summary>
        /// An event that requires escalated attention.
        /// </summary>
        High = 900,
 
        /// <summary>
        /// An event that requires immediate attention.
        /// </summary>
        MediumHigh = 700,

        /// <summary>
        /// An event that requires attention.
        /// </summary>
        Medium = 500,

        /// <summary>
        /// An event that requires review.
        /// </summary>
        MediumLow = 300,

        /// <summary>
        /// An event that the receiver ignore unless the user opts in.
        /// </summary>
        Low = 100,

        /// <summary>
        /// The minimum severity for an event.
        /// </summary>
        Min = 1
    }
}
