// Stand-in for the SDK base (NormeTra.UaBase): the DataValue member that needs the service enum TimestampsToReturn.
namespace NormeTra.UaBase
{
    public partial class DataValue
    {
        /// <summary>
        /// Clears the timestamps (and their picoseconds) the client did not ask for.
        /// </summary>
        public void ApplyTimestampFilter(TimestampsToReturn timestampsToReturn)
        {
            if (timestampsToReturn != TimestampsToReturn.Source && timestampsToReturn != TimestampsToReturn.Both)
            {
                SourceTimestamp = default(System.DateTime);
                SourcePicoseconds = 0;
            }

            if (timestampsToReturn != TimestampsToReturn.Server && timestampsToReturn != TimestampsToReturn.Both)
            {
                ServerTimestamp = default(System.DateTime);
                ServerPicoseconds = 0;
            }
        }
    }
}
