/*
 * Carries a log4net event across the service as plain fields, so clients receive log entries
 * without log4net types.
 */
using log4net.Core;
using System;
using System.Runtime.Serialization;

namespace NorsaVex.OPCServer.TrayCommunicationLib
{
    public class TrayCommLogEvent
    {
        /// <summary>
        /// The values are copied from the event, and a null event throws on the first access.
        /// </summary>
        public TrayCommLogEvent(LoggingEvent loggingEvent)
        {
            TimeStamp = loggingEvent.TimeStamp;
            ThreadName =  loggingEvent.ThreadName;
            // Level becomes its string name here.
            Level = loggingEvent.Level.ToString();
            LoggerName = loggingEvent.LoggerName;
            // RenderedMessage holds the formatted text, not the raw message object.
            Message = loggingEvent.RenderedMessage;
        }
        public TrayCommLogEvent() {}

        [DataMember]
        public DateTime TimeStamp { get; set; }

        [DataMember]
        public string ThreadName { get; set; }

        [DataMember]
        public string Level { get; set; }
        
        [DataMember]
        public string LoggerName { get; set; }
        
        [DataMember]
        public string Message { get; set; }

    }

}
