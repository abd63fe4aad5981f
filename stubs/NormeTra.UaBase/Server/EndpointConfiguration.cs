// Stand-in for the SDK base (NormeTra.UaBase): the configuration of one endpoint of a server application.
namespace NormeTra.UaBase
{
    /// <summary>
    /// An endpoint URL and the security modes it offers. Once the application has its settings, Certificate and
    /// CertificateValidator are the ones the endpoint uses.
    /// </summary>
    public class EndpointConfiguration
    {
        public string EndpointUrl { get; set; }
        public bool DisableNoSecurity { get; set; }
        public bool EnableSignOnly { get; set; }
        public bool DisableSignAndEncrypt { get; set; }
        public bool EnableXmlEncoding { get; set; }

        public ICertificate Certificate { get; set; }
        public CertificateValidator CertificateValidator { get; set; }
    }
}
