// Stand-in for the SDK base (NormeTra.UaSchema): the installation settings of an application's configuration.
namespace NormeTra.UaSchema
{
    /// <summary>
    /// How a Windows service starts.
    /// </summary>
    public enum ServiceStartMode
    {
        Automatic,
        Manual
    }

    /// <summary>
    /// What the installer does: the service, the application certificate, the firewall, file
    /// permissions and the certificate exchange with a local discovery server.
    /// </summary>
    public class InstallationSettings
    {
        public bool InstallAsService { get; set; }
        public string ServiceName { get; set; }
        public string ServiceDescription { get; set; }
        public ServiceStartMode ServiceStartMode { get; set; }
        public bool GenerateCertificateIfNone { get; set; }
        public bool DeleteCertificateOnUninstall { get; set; }
        public ushort CertificateKeyLength { get; set; }
        public string CertificateHashAlgorithm { get; set; }
        public bool ConfigureFirewall { get; set; }
        public bool DisableSetFilePermissions { get; set; }
        public bool DisableLdsCertificateExchange { get; set; }
        public string LdsTrustedCertificateStore { get; set; }
        public string LdsApplicationCertificateFile { get; set; }
        public string AdministratorsGroup { get; set; }
        public string UsersGroup { get; set; }
    }
}
