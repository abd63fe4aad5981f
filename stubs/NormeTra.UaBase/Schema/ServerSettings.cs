// Stand-in for the SDK base (NormeTra.UaSchema): the server section of an application's configuration.
using System;

namespace NormeTra.UaSchema
{
    /// <summary>
    /// What a server tells about itself (product, build, locales, profiles, capabilities) and
    /// how it registers with a discovery server. Unset values let the server fill in its own.
    /// </summary>
    public class ServerSettings
    {
        public string ProductUri { get; set; }
        public string ProductName { get; set; }
        public string ManufacturerName { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
        public bool IsAuditActivated { get; set; }
        public string[] AvailableLocaleIds { get; set; }
        public string[] AvailableServerProfiles { get; set; }
        public string[] Capabilities { get; set; }
        public bool DisableUseLeafCertificateOnlyForSignature { get; set; }
        public DiscoveryRegistrationSettings DiscoveryRegistration { get; set; }
    }

    /// <summary>
    /// Registration with a discovery server: on or off, its URL, the interval in seconds.
    /// </summary>
    public class DiscoveryRegistrationSettings
    {
        public bool Enabled { get; set; }
        public string Url { get; set; }
        public int RegistrationInterval { get; set; }
    }
}
