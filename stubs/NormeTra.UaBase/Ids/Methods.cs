// Stand-in for the SDK base (NormeTra.UaBase): numeric ids of standard Methods (OPC UA specification, namespace 0) used as constants.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The numeric identifiers of standard Methods.
    /// </summary>
    public static class Methods
    {
        public const uint ServerConfigurationType_UpdateCertificate = 12616;
        public const uint ServerConfigurationType_CreateSigningRequest = 12731;
        public const uint ServerConfigurationType_ApplyChanges = 12734;
        public const uint ServerConfigurationType_GetRejectedList = 12775;
    }
}
