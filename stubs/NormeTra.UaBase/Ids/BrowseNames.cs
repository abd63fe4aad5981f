// Stand-in for the SDK base (NormeTra.UaBase): standard browse names (OPC UA specification) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The standard browse names used by the server.
    /// </summary>
    public static class BrowseNames
    {
        public const string InputArguments = "InputArguments";
        public const string OutputArguments = "OutputArguments";
        public const string TrustList = "TrustList";
    }
}
