// Stand-in for the SDK base (NormeTra.UaBase): an OPC UA application instance (settings, endpoints, certificates) and how it starts a server, in service mode blocking until the server stops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NormeTra.UaSchema;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A group of certificate types that share trust lists (Part 12, CertificateGroup).
    /// </summary>
    public class CertificateGroup
    {
        public CertificateGroup()
        {
            CertificateTypes = new List<CertificateType>();
        }

        public string Name { get; set; }

        /// <summary>
        /// The directory store of trusted certificates, or null.
        /// </summary>
        public string TrustedStoreLocation { get; set; }

        /// <summary>
        /// The directory store of issuer certificates, or null.
        /// </summary>
        public string IssuersStoreLocation { get; set; }

        public List<CertificateType> CertificateTypes { get; private set; }

        /// <summary>
        /// A kind of certificate of the group and where the application keeps its certificate of that kind.
        /// </summary>
        public class CertificateType
        {
            public NodeId Id { get; set; }
            public string StorePath { get; set; }
            public string SubjectName { get; set; }
            public string Thumbprint { get; set; }
            public IList<string> Domains { get; set; }

            /// <summary>
            /// A hash algorithm name such as "Sha256".
            /// </summary>
            public string HashAlgorithm { get; set; }

            /// <summary>
            /// A public key algorithm name with its key size, such as "Rsa2048".
            /// </summary>
            public string PublicKeyAlgorithm { get; set; }
        }
    }

    /// <summary>
    /// An OPC UA application: its settings (SetApplicationSettings), the endpoints they describe, its certificate and
    /// certificate stores, and the start of its server.
    /// </summary>
    public class ApplicationInstance
    {
        private const string SecurityPolicyNone = "http://opcfoundation.org/UA/SecurityPolicy#None";
        private const string DirectoryStoreType = "Directory";

        public ApplicationInstance()
        {
            Endpoints = new EndpointDescriptionCollection();
            CertificateGroups = new List<CertificateGroup>();
        }

        public SecuredApplication ApplicationSettings { get; private set; }

        public string ApplicationName { get { return ApplicationSettings != null ? ApplicationSettings.ApplicationName : null; } }

        public string ApplicationUri { get { return ApplicationSettings != null ? ApplicationSettings.ApplicationUri : null; } }

        /// <summary>
        /// The product URI; the settings carry none, so it is null unless set.
        /// </summary>
        public string ProductUri { get; set; }

        /// <summary>
        /// The application instance certificate with its private key, or null when the application certificate store holds none.
        /// </summary>
        public ICertificate ApplicationCertificate { get; private set; }

        public List<CertificateGroup> CertificateGroups { get; private set; }

        public CertificateValidator CertificateValidator { get; private set; }

        /// <summary>
        /// The directory stores of the settings; null for a store of another type (there is no Windows certificate store here).
        /// </summary>
        public ICertificateStore TrustedStore { get; private set; }
        public ICertificateStore IssuerStore { get; private set; }
        public ICertificateStore RejectedStore { get; private set; }

        public EndpointDescriptionCollection Endpoints { get; private set; }

        /// <summary>
        /// The server started by this application, while it runs.
        /// </summary>
        internal ServerBase Server { get; set; }

        /// <summary>
        /// The configuration extension of the type, or null. The settings are held in memory (SetApplicationSettings),
        /// so reading them cannot fail whatever ignoreErrors says.
        /// </summary>
        public T GetConfigurationExtension<T>(bool ignoreErrors) where T : class
        {
            return ApplicationSettings != null ? ApplicationSettings.Get<T>() : null;
        }

        /// <summary>
        /// Applies the settings: the trace, the certificate stores, the application certificate (looked up in its
        /// directory store, none is made), the certificate groups and the endpoints (from the EndpointSettings, or
        /// one endpoint per base address).
        /// </summary>
        public void SetApplicationSettings(SecuredApplication settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            ApplicationSettings = settings;

            TraceSettings traceSettings = settings.Get<TraceSettings>();

            if (traceSettings != null)
            {
                TraceBase.ApplyGlobalSettings(traceSettings, false);
            }

            TrustedStore = OpenStore(settings.TrustedCertificateStore);
            IssuerStore = OpenStore(settings.IssuerCertificateStore);
            RejectedStore = OpenStore(settings.RejectedCertificatesStore);
            ApplicationCertificate = FindApplicationCertificate(settings.ApplicationCertificate);
            CertificateValidator = new CertificateValidator(TrustedStore, RejectedStore);

            CertificateGroups.Clear();
            CertificateGroups.Add(CreateDefaultGroup(settings));

            Endpoints.Clear();

            EndpointSettings endpointSettings = settings.Get<EndpointSettings>();
            IEnumerable<EndpointConfiguration> configurations;

            if (endpointSettings != null && endpointSettings.Endpoint != null)
            {
                configurations = endpointSettings.Endpoint;
            }
            else
            {
                configurations = (settings.BaseAddresses ?? new ListOfBaseAddresses()).Select(address => new EndpointConfiguration() { EndpointUrl = address });
            }

            ApplicationDescription server = new ApplicationDescription()
            {
                ApplicationUri = settings.ApplicationUri,
                ProductUri = ProductUri,
                ApplicationName = new LocalizedText(settings.ApplicationName),
                ApplicationType = settings.ApplicationType,
                DiscoveryUrls = new StringCollection(settings.BaseAddresses ?? new ListOfBaseAddresses())
            };

            foreach (EndpointConfiguration configuration in configurations)
            {
                AddEndpoints(configuration, server, settings.SecurityProfiles);
            }
        }

        /// <summary>
        /// Good while the server runs and the endpoint can work: one with security needs the application certificate.
        /// </summary>
        public StatusCode GetEndpointStatus(EndpointDescription endpoint)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");

            ServerBase server = Server;

            if (server == null || !server.IsStarted)
            {
                return StatusCodes.BadServerHalted;
            }

            if (endpoint.SecurityMode != MessageSecurityMode.None && ApplicationCertificate == null)
            {
                return StatusCodes.BadNoValidCertificates;
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// The application and its endpoints use the new certificate instead of the original one.
        /// </summary>
        public void ChangeCertificate(ICertificate originalCertificate, ICertificate newCertificate)
        {
            if (newCertificate == null) throw new ArgumentNullException("newCertificate");

            string original = originalCertificate != null ? originalCertificate.Thumbprint : null;

            if (ApplicationCertificate == null || ApplicationCertificate.Thumbprint == original)
            {
                ApplicationCertificate = newCertificate;
            }

            foreach (EndpointDescription endpoint in Endpoints)
            {
                EndpointConfiguration configuration = endpoint.UserData as EndpointConfiguration;

                if (configuration != null && (configuration.Certificate == null || configuration.Certificate.Thumbprint == original))
                {
                    configuration.Certificate = newCertificate;

                    if (endpoint.SecurityMode != MessageSecurityMode.None)
                    {
                        endpoint.ServerCertificate = newCertificate.GetRawData();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the settings changed since SetApplicationSettings. They came from code, not from a configuration
        /// file, so they live in ApplicationSettings only; there is nothing to write.
        /// </summary>
        public void SaveConfiguration(bool throwOnError)
        {
        }

        /// <summary>
        /// Starts the server, then calls the callback with the state. When the process is not interactive (a
        /// service; always under Mono) the call then blocks until the server stops: by Stop, by the end of the
        /// evaluation, or by Ctrl+C (SIGINT), which stops it. "/install" or "/uninstall" on the command line ask the
        /// Windows service manager, which is absent here: that is logged and nothing else is done.
        /// </summary>
        public void Start(ServerBase server, Action<object> callback, object state)
        {
            if (server == null) throw new ArgumentNullException("server");

            if (HandleServiceCommandLine())
            {
                return;
            }

            server.Start(this);

            if (callback != null)
            {
                callback(state);
            }

            if (Environment.UserInteractive)
            {
                return;
            }

            ConsoleCancelEventHandler onCancel = delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                TraceLog.WriteAlways("NormeTra.Stack", "Ctrl+C: the server stops.");
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { server.Stop(); });
            };

            Console.CancelKeyPress += onCancel;

            try
            {
                server.WaitUntilStopped();
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }

        /// <summary>
        /// Without a server Start only serves "/install" and "/uninstall" of the command line.
        /// </summary>
        public void Start()
        {
            HandleServiceCommandLine();
        }

        /// <summary>
        /// True when the command line asks to install or uninstall the Windows service; that is logged.
        /// </summary>
        private bool HandleServiceCommandLine()
        {
            string[] args = Environment.GetCommandLineArgs();
            string action = null;

            if (args.Contains("/install", StringComparer.OrdinalIgnoreCase))
            {
                action = "install";
            }
            else if (args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase))
            {
                action = "uninstall";
            }

            if (action == null)
            {
                return false;
            }

            InstallationSettings installation = ApplicationSettings != null ? ApplicationSettings.Get<InstallationSettings>() : null;
            string serviceName = installation != null ? installation.ServiceName : ApplicationName;
            string message = String.Format("Cannot {0} the Windows service '{1}': this machine has no Windows service manager. Nothing was done.", action, serviceName);

            TraceLog.WriteAlways("NormeTra.Stack", message);
            Console.Error.WriteLine(message);
            return true;
        }

        private static ICertificateStore OpenStore(CertificateStoreIdentifier identifier)
        {
            if (identifier == null || String.IsNullOrEmpty(identifier.StorePath))
            {
                return null;
            }

            if (!IsDirectoryStore(identifier.StoreType))
            {
                TraceLog.WriteAlways("NormeTra.Stack", String.Format("The certificate store {0} of type {1} is not available: there is no Windows certificate store here.", identifier.StorePath, identifier.StoreType));
                return null;
            }

            return new DirectoryCertificateStore(identifier.StorePath);
        }

        private static bool IsDirectoryStore(string storeType)
        {
            return String.IsNullOrEmpty(storeType) || String.Equals(storeType, DirectoryStoreType, StringComparison.OrdinalIgnoreCase);
        }

        private static ICertificate FindApplicationCertificate(CertificateIdentifier identifier)
        {
            if (identifier == null || String.IsNullOrEmpty(identifier.StorePath) || !IsDirectoryStore(identifier.StoreType))
            {
                return null;
            }

            ICertificate certificate;

            using (DirectoryCertificateStore store = new DirectoryCertificateStore(identifier.StorePath))
            {
                certificate = store.Find(identifier.SubjectName, null, true);
            }

            if (certificate == null)
            {
                TraceLog.WriteAlways("NormeTra.Stack", String.Format("No application certificate '{0}' with private key in {1}: endpoints with security are unavailable.", identifier.SubjectName, identifier.StorePath));
            }

            return certificate;
        }

        private CertificateGroup CreateDefaultGroup(SecuredApplication settings)
        {
            InstallationSettings installation = settings.Get<InstallationSettings>();

            CertificateGroup group = new CertificateGroup()
            {
                Name = "DefaultApplicationGroup",
                TrustedStoreLocation = TrustedStore != null ? TrustedStore.StorePath : null,
                IssuersStoreLocation = IssuerStore != null ? IssuerStore.StorePath : null
            };

            CertificateIdentifier identifier = settings.ApplicationCertificate;

            group.CertificateTypes.Add(new CertificateGroup.CertificateType()
            {
                Id = ObjectTypeIds.ApplicationCertificateType,
                StorePath = (identifier != null && IsDirectoryStore(identifier.StoreType)) ? identifier.StorePath : null,
                SubjectName = identifier != null ? identifier.SubjectName : null,
                Thumbprint = ApplicationCertificate != null ? ApplicationCertificate.Thumbprint : null,
                Domains = ApplicationCertificate != null ? ApplicationCertificate.DomainNames : new List<string>() { System.Net.Dns.GetHostName() },
                HashAlgorithm = (installation != null && !String.IsNullOrEmpty(installation.CertificateHashAlgorithm)) ? installation.CertificateHashAlgorithm : "Sha256",
                PublicKeyAlgorithm = "Rsa" + ((installation != null && installation.CertificateKeyLength != 0) ? installation.CertificateKeyLength : 2048)
            });

            return group;
        }

        /// <summary>
        /// The endpoints of one endpoint configuration: security policy None unless disabled, and for every other
        /// enabled security profile Sign (when enabled) and SignAndEncrypt (unless disabled). Only anonymous users.
        /// </summary>
        private void AddEndpoints(EndpointConfiguration configuration, ApplicationDescription server, ListOfSecurityProfiles securityProfiles)
        {
            Uri url;

            if (!Uri.TryCreate(configuration.EndpointUrl, UriKind.Absolute, out url))
            {
                throw new ArgumentException("The endpoint URL '" + configuration.EndpointUrl + "' is not valid.");
            }

            string transportProfileUri = TransportProfiles.ChooseProfile(url);

            configuration.Certificate = ApplicationCertificate;
            configuration.CertificateValidator = new CertificateValidator(TrustedStore, RejectedStore);

            IEnumerable<string> policies = (securityProfiles != null)
                ? securityProfiles.Where(profile => profile.Enabled).Select(profile => profile.ProfileUri)
                : new string[] { SecurityPolicyNone };

            byte policyLevel = 0;

            foreach (string policy in policies)
            {
                if (policy == SecurityPolicyNone)
                {
                    if (!configuration.DisableNoSecurity)
                    {
                        Endpoints.Add(CreateEndpoint(configuration, server, transportProfileUri, MessageSecurityMode.None, policy, 0));
                    }

                    continue;
                }

                policyLevel++;

                if (configuration.EnableSignOnly)
                {
                    Endpoints.Add(CreateEndpoint(configuration, server, transportProfileUri, MessageSecurityMode.Sign, policy, policyLevel));
                }

                if (!configuration.DisableSignAndEncrypt)
                {
                    Endpoints.Add(CreateEndpoint(configuration, server, transportProfileUri, MessageSecurityMode.SignAndEncrypt, policy, (byte)(100 + policyLevel)));
                }
            }
        }

        private EndpointDescription CreateEndpoint(EndpointConfiguration configuration, ApplicationDescription server, string transportProfileUri, MessageSecurityMode securityMode, string securityPolicyUri, byte securityLevel)
        {
            EndpointDescription endpoint = new EndpointDescription()
            {
                EndpointUrl = configuration.EndpointUrl,
                Server = server,
                SecurityMode = securityMode,
                SecurityPolicyUri = securityPolicyUri,
                TransportProfileUri = transportProfileUri,
                SecurityLevel = securityLevel,
                ServerCertificate = (securityMode != MessageSecurityMode.None && ApplicationCertificate != null) ? ApplicationCertificate.GetRawData() : null,
                UserData = configuration
            };

            endpoint.UserIdentityTokens.Add(new UserTokenPolicy() { PolicyId = "Anonymous", TokenType = UserTokenType.Anonymous });

            return endpoint;
        }
    }

    /// <summary>
    /// Registers the licences of a process. This stand-in makes and accepts no licence: a licence resource is not
    /// read and nothing is registered, so servers run as evaluation (see ServerBase).
    /// </summary>
    public static class ApplicationLicenseManager
    {
        public static void AddProcessLicenses(System.Reflection.Assembly assembly, string licenseResourceName)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");

            bool present = assembly.GetManifestResourceNames().Any(name => name.EndsWith(licenseResourceName, StringComparison.OrdinalIgnoreCase));

            TraceLog.WriteAlways("NormeTra.Stack", present
                ? String.Format("Licence resource '{0}' of {1} not accepted: the server runs as evaluation (1 hour).", licenseResourceName, assembly.GetName().Name)
                : String.Format("No licence resource '{0}' in {1}: the server runs as evaluation (1 hour).", licenseResourceName, assembly.GetName().Name));
        }
    }

    /// <summary>
    /// How FilePathUtils treats a path that cannot be resolved.
    /// </summary>
    public class FilePathSettings
    {
        /// <summary>
        /// Return null instead of throwing.
        /// </summary>
        public bool SuppressExceptions { get; set; }
    }

    /// <summary>
    /// Helpers for the paths of the configuration.
    /// </summary>
    public static class FilePathUtils
    {
        /// <summary>
        /// The full path of an existing directory; a relative path is taken from the application's base directory.
        /// </summary>
        public static string GetAbsoluteDirectoryPath(string directoryPath, FilePathSettings settings)
        {
            try
            {
                if (String.IsNullOrEmpty(directoryPath))
                {
                    throw new ArgumentException("No directory path.");
                }

                string path = Path.IsPathRooted(directoryPath) ? directoryPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, directoryPath);

                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException("The directory " + path + " does not exist.");
                }

                return Path.GetFullPath(path);
            }
            catch (Exception)
            {
                if (settings != null && settings.SuppressExceptions)
                {
                    return null;
                }

                throw;
            }
        }
    }
}
