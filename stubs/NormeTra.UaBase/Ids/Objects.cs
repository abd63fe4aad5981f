// Stand-in for the SDK base (NormeTra.UaBase): numeric ids of standard Objects (OPC UA specification, namespace 0) used as constants.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The numeric identifiers of standard Objects, for use in switch statements and attributes.
    /// The history details entries are the data type ids next to their encoding object ids.
    /// </summary>
    public static class Objects
    {
        public const uint ReadEventDetails = 644;
        public const uint ReadEventDetails_Encoding_DefaultXml = 645;
        public const uint ReadEventDetails_Encoding_DefaultBinary = 646;
        public const uint ReadRawModifiedDetails = 647;
        public const uint ReadRawModifiedDetails_Encoding_DefaultXml = 648;
        public const uint ReadRawModifiedDetails_Encoding_DefaultBinary = 649;
        public const uint ReadProcessedDetails = 650;
        public const uint ReadProcessedDetails_Encoding_DefaultXml = 651;
        public const uint ReadProcessedDetails_Encoding_DefaultBinary = 652;
        public const uint ReadAtTimeDetails = 653;
        public const uint ReadAtTimeDetails_Encoding_DefaultXml = 654;
        public const uint ReadAtTimeDetails_Encoding_DefaultBinary = 655;
        public const uint UpdateDataDetails = 680;
        public const uint UpdateDataDetails_Encoding_DefaultXml = 681;
        public const uint UpdateDataDetails_Encoding_DefaultBinary = 682;
        public const uint UpdateEventDetails = 683;
        public const uint UpdateEventDetails_Encoding_DefaultXml = 684;
        public const uint UpdateEventDetails_Encoding_DefaultBinary = 685;
        public const uint DeleteRawModifiedDetails = 686;
        public const uint DeleteRawModifiedDetails_Encoding_DefaultXml = 687;
        public const uint DeleteRawModifiedDetails_Encoding_DefaultBinary = 688;
        public const uint DeleteAtTimeDetails = 689;
        public const uint DeleteAtTimeDetails_Encoding_DefaultXml = 690;
        public const uint DeleteAtTimeDetails_Encoding_DefaultBinary = 691;
        public const uint DeleteEventDetails = 692;
        public const uint DeleteEventDetails_Encoding_DefaultXml = 693;
        public const uint DeleteEventDetails_Encoding_DefaultBinary = 694;
        public const uint UpdateStructureDataDetails = 11295;
        public const uint UpdateStructureDataDetails_Encoding_DefaultXml = 11296;
        public const uint UpdateStructureDataDetails_Encoding_DefaultBinary = 11300;

        public const uint ExclusiveLimitStateMachineType_HighHigh = 9329;
        public const uint ExclusiveLimitStateMachineType_High = 9331;
        public const uint ExclusiveLimitStateMachineType_Low = 9333;
        public const uint ExclusiveLimitStateMachineType_LowLow = 9335;
    }
}
