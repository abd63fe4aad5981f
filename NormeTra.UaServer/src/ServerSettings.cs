using System;
using System.Reflection;
using System.Net;
using System.IO;
using NormeTra.UaSchema;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region ServerSettings Class

    /// <summary>
    /// The information which has to be returned by GetInformation (GetEndpoints service)
    /// </summary>
    /// <remarks>
    /// The information of the configurationExtension of applicationsettings has higher priority. (contains all ApplicationDescription and ApplicationSettings as well as additional information)
    /// Then the information of the application settings is used, to fill the missing information of the ApplicationDescription, for missing ApplicationSetting information the assembly information is used.
    /// </remarks>
    public class ServerSettings
    {
        #region Constructor

        /// <summary>
        /// Initializes the ServerInformation object with the information of the assembly and the ApplicationSettings.
        /// </summary>
        /// <param name="application">The server.</param>
        public ServerSettings(ApplicationInstance application)
        {
            // The application supplies the configuration extension, the application settings, the
            // URIs and the endpoint list used below, so nothing can be derived without it.
            if (application == null) throw new ArgumentNullException("application");

            // A missing extension is replaced by an empty settings object, so every later read of
            // configurationSettings can skip a null check.
            var configurationSettings = application.GetConfigurationExtension<UaSchema.ServerSettings>(true);

            if (configurationSettings == null)
            {
                configurationSettings = new UaSchema.ServerSettings();
            }

            // The application settings name comes first, then the application name, then the
            // assembly product attribute; a configured ProductName overrides all of them further
            // down.
            ProductName = application.ApplicationSettings.ProductName;

            if (String.IsNullOrEmpty(ProductName))
            {
                ProductName = application.ApplicationName;
            }

            // The entry assembly is read only when at least one of the four identity values is
            // missing from the configuration; values found here are replaced later by any
            // non-empty configured value.
            if (String.IsNullOrEmpty(configurationSettings.ProductName)
                || String.IsNullOrEmpty(configurationSettings.ManufacturerName)
                || String.IsNullOrEmpty(configurationSettings.SoftwareVersion)
                || String.IsNullOrEmpty(configurationSettings.BuildNumber))
            {
                // GetEntryAssembly returns null when the process was not started from a managed
                // executable, so both results have to be handled.
                Assembly assembly = Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    #region  Get Information based on the Assembly Informations

                    var objects = assembly.GetCustomAttributes(true);
                    foreach (Object objAttribute in objects)
                    {
                        var attrProduct = objAttribute as AssemblyProductAttribute;
                        if (attrProduct != null && !String.IsNullOrEmpty(attrProduct.Product))
                        {
                            // The product attribute never replaces a name that was already taken
                            // from the settings or the application.
                            if (String.IsNullOrEmpty(ProductName))
                            {
                                ProductName = attrProduct.Product;
                            }
                            continue;
                        }

                        var attrCompany = objAttribute as AssemblyCompanyAttribute;
                        if (attrCompany != null)
                        {
                            // An empty company attribute still overwrites ManufacturerName,
                            // because no emptiness check is made here.
                            ManufacturerName = attrCompany.Company;
                            continue;
                        }

                        var attrVersion = objAttribute as AssemblyFileVersionAttribute;
                        if (attrVersion != null)
                        {
                            // The first three parts of the version form SoftwareVersion and any
                            // later parts form BuildNumber. For example, "2.4.1.1803" gives
                            // "2.4.1" and "1803", and "1.0.5.7.9" gives "1.0.5" and "7.9". Empty
                            // parts are dropped before the split.
                            var splittedVersion = attrVersion.Version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                            // Both values restart empty for each version attribute, so they never
                            // carry parts from an earlier value.
                            SoftwareVersion = string.Empty;
                            BuildNumber = string.Empty;

                            for (int i = 0; i < splittedVersion.Length; i++)
                            {
                                if (i <= 2)
                                {
                                    if (!String.IsNullOrEmpty(SoftwareVersion))
                                    {
                                        SoftwareVersion += ".";
                                    }

                                    SoftwareVersion += splittedVersion[i];
                                }
                                else
                                {
                                    if (!String.IsNullOrEmpty(BuildNumber))
                                    {
                                        BuildNumber += ".";
                                    }

                                    BuildNumber += splittedVersion[i];
                                }
                            }
                        }
                    }
                    #endregion
                }
                else
                {
                    //do not throw an exception, because this information is only for discovery purposes
                    TraceBase<TraceServerModuleInfo>.Warning("Setting value for ProductName, ManufacturerName, SoftwareVersion and BuildNumber from entry assembly failed, since Assembly.GetEntryAssembly() returns null.");
                    // These placeholders only fill the discovery fields; a non-empty configured
                    // value still replaces them further down.
                    ProductName = "ProductName";
                    ManufacturerName = "ManufacturerName";
                    SoftwareVersion = string.Empty;
                    BuildNumber = string.Empty;
                }
            }

            ManufacturerName = (String.IsNullOrEmpty(configurationSettings.ManufacturerName))
                ? ManufacturerName
                : configurationSettings.ManufacturerName;

            // The ProductUri sources are tried in order: the application, then the configuration,
            // then the ApplicationUri with the host name replaced by the manufacturer.
            ProductUri = application.ProductUri;


            if (string.IsNullOrEmpty(ProductUri))
            {
                ProductUri = configurationSettings.ProductUri;
            }

            if (string.IsNullOrEmpty(ProductUri))
            {
                ProductUri = application.ApplicationUri;

                string hostName = Dns.GetHostName();

                // This replacement is case-sensitive, and ManufacturerName must not be null here,
                // or the Replace call throws.
                if (ProductUri.Contains(hostName))
                {
                    ProductUri = ProductUri.Replace(hostName, ManufacturerName.Replace(' ', '_'));
                }

                string hostNameUpper = Dns.GetHostName().ToUpperInvariant();

                // The match is case-insensitive, and only the first one found is replaced. For
                // example, with host "PC1" and manufacturer "Acme Corp", "urn:pc1:App" becomes
                // "urn:Acme_Corp:App".
                for (int ii = 0; ii < ProductUri.Length; ii++)
                {
                    if (ProductUri.Substring(ii).StartsWith(hostNameUpper, StringComparison.OrdinalIgnoreCase))
                    {
                        string tail = ProductUri;
                        ProductUri = tail.Substring(0, ii);
                        ProductUri += ManufacturerName.Replace(' ', '_');
                        ProductUri += tail.Substring(ii + hostNameUpper.Length);
                        break;
                    }
                }
            }

            // The executable file's last write time is used as the build date only when none is
            // configured; if the file is not found, BuildDate stays at its default value.
            if (configurationSettings.BuildDate == DateTime.MinValue)
            {
                Assembly assembly = Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    var fileInfo = new FileInfo(assembly.Location);

                    if (fileInfo.Exists)
                    {
                        BuildDate = fileInfo.LastWriteTimeUtc;
                    }
                }
            }

            // Every endpoint description carries the same ProductUri, so this must run after the
            // ProductUri has been fully resolved.
            foreach (var endpoint in application.Endpoints)
            {
                endpoint.Server.ProductUri = ProductUri;
            }

            // Non-empty configured values win over anything taken from the assembly or the
            // application.
            ProductName = (String.IsNullOrEmpty(configurationSettings.ProductName))
                ? ProductName
                : configurationSettings.ProductName;

            SoftwareVersion = (String.IsNullOrEmpty(configurationSettings.SoftwareVersion))
                ? SoftwareVersion
                : configurationSettings.SoftwareVersion;

            BuildNumber = (String.IsNullOrEmpty(configurationSettings.BuildNumber))
                ? BuildNumber
                : configurationSettings.BuildNumber;

            BuildDate = (configurationSettings.BuildDate == DateTime.MinValue)
                ? BuildDate
                : configurationSettings.BuildDate;

            IsAuditActivated = configurationSettings.IsAuditActivated;

            // A null list falls back to English only, but an empty configured array is kept as it
            // is.
            if (configurationSettings.AvailableLocaleIds != null)
            {
                AvailableLocaleIds = configurationSettings.AvailableLocaleIds;
            }
            else
            {
                AvailableLocaleIds = new string[] { "en-US" };
            }

            if (configurationSettings.AvailableServerProfiles != null)
            {
                AvailableServerProfiles = configurationSettings.AvailableServerProfiles;
            }
            else
            {
                AvailableServerProfiles = new string[] {
                                                "http://opcfoundation.org/UAProfile/Server/StandardUA",
                                                "http://opcfoundation.org/UAProfile/Server/DataAccess",
                                                "http://opcfoundation.org/UAProfile/Server/Methods",
                                                "http://opcfoundation.org/UAProfile/Server/EventSubscription"
                                };
            }

            // Registration is on by default and stays on when no DiscoveryRegistration section
            // exists; in that case the interval stays 0 before clamping.
            RegistrationEnabled = true;
            if (configurationSettings.DiscoveryRegistration != null)
            {
                RegistrationEnabled = configurationSettings.DiscoveryRegistration.Enabled;
                RegistrationInterval = configurationSettings.DiscoveryRegistration.RegistrationInterval;

                if (!string.IsNullOrEmpty(configurationSettings.DiscoveryRegistration.Url))
                {
                    // A malformed URL is logged and ignored, and the localhost default is then
                    // used below.
                    if (!Uri.IsWellFormedUriString(configurationSettings.DiscoveryRegistration.Url, UriKind.Absolute))
                    {
                        TraceBase<TraceServerInternalModuleInfo>.Error("DiscoveryRegistration.Url is not a valid URL. Using default URL. ({0})", 
                            configurationSettings.DiscoveryRegistration.Url);
                    }
                    else
                    {
                        DiscoveryServerUrl = new Uri(configurationSettings.DiscoveryRegistration.Url);
                    }
                }
            }

            if (configurationSettings.Capabilities != null)
            {
                Capabilities = configurationSettings.Capabilities;
            }
            else
            {
                Capabilities = new string[] { "DA" };
            }

            DisableUseLeafCertificateOnlyForSignature = configurationSettings.DisableUseLeafCertificateOnlyForSignature;

            // The default discovery address is used whenever no valid URL was configured.
            if (DiscoveryServerUrl == null)
            {
                DiscoveryServerUrl = new Uri("opc.tcp://localhost:4840");
            }

            // The interval is clamped to between 30 and 600 seconds, and 0 or a negative value
            // becomes 30. For example, 900 gives 600, 10 gives 30 and 0 gives 30, so the finished
            // value is never 0.
            if ((RegistrationInterval != 0) && (RegistrationInterval > 600))
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding RegistrationInterval Setting with maximum of {0}.", 600);
            }
            // The upper bound is applied before the lower one; swapping the two steps still gives
            // the same range.
            RegistrationInterval = Math.Min(600, RegistrationInterval);

            if ((RegistrationInterval != 0) && (RegistrationInterval < 30))
            {
                TraceBase<TraceServerModuleInfo>.Info("Overridding RegistrationInterval Setting with minimum of {0}.", 30);
            }
            RegistrationInterval = Math.Max(30, RegistrationInterval);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the information about the product.
        /// </summary>
        public string ProductUri { get; set; }

        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets the provider of the product.
        /// </summary>
        public string ManufacturerName { get; set; }

        /// <summary>
        /// Gets the version of the product.
        /// </summary>
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Gets the build number of the product.
        /// </summary>
        public string BuildNumber { get; set; }

        /// <summary>
        /// Gets the build date of the product.
        /// </summary>
        public DateTime BuildDate { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is audit activated.
        /// </summary>
        public bool IsAuditActivated { get; set; }

        /// <summary>
        /// Gets the available locale ids.
        /// </summary>
        public string[] AvailableLocaleIds { get; set; }

        /// <summary>
        /// Gets the available server profiles.
        /// </summary>
        public string[] AvailableServerProfiles { get; set; }

        /// <summary>
        /// Gets the capabilities of the server. 
        /// </summary>
        public string[] Capabilities { get; set; }

        /// <summary>
        /// Gets the indication if UA certificate should be sufficient to check the signature.
        /// </summary>
        public bool DisableUseLeafCertificateOnlyForSignature { get; set; }

        /// <summary>
        /// The URL of the discovery server where this server should register itself.
        /// </summary>
        public Uri DiscoveryServerUrl { get; set; }

        /// <summary>
        /// If this is set to true, the server will register itself at the discovery server
        /// configured with the DiscoveryServerUrl property.
        /// </summary>
        public bool RegistrationEnabled { get; set; }

        /// <summary>
        /// The interval in seconds how often the server registers itself at the discovery server.
        /// 0 means: use the default registration interval (see DiscoveryRegistration::RegistrationInterval in ServerSettings.xsd)
        /// </summary>
        public int RegistrationInterval { get; set; }
        #endregion
    }
    #endregion
}
