/*
 * Collects the fixed names, default values and registry locations shared across the server's
 * tools. These cover product and service identity, log configuration file names, adapter settings
 * for the CVM and UA interfaces, certificate store locations, trace settings, installation options
 * and the control endpoint. Almost every member is a const, so its value is copied into each
 * referencing assembly at compile time, and a change takes effect only after those assemblies are
 * rebuilt. Each settings group pairs a full registry key path with the bare value names under it
 * and, where present, a matching DEFAULT_ value.
 */
using System;
using System.IO;
using System.Net;
using NormeTra.UaBase;
using NormeTra.UaSchema;
using System.Diagnostics.Eventing.Reader;

namespace NorsaVex.OPCServer.OPCServerConfiguration
{
    public static class OPCSERVER_DEFINITIONS
    {
      
        #region OPCSERVER_SERVICE
        public const String OPCSERVER_PRODUCTNAME = "Contoso Sensors Compass 6000 OPC UA Server Service";
        public const String OPCSERVER_URN = "urn:localhost:ContosoSensors:Compass6000OPCUACServer";
        public const String OPCSERVER_ASSEMBLYNAME = "CompassOPCServer.exe";
        /// <summary>
        /// This and later folder, subfolder and log file constants begin with a backslash.
        /// Concatenating one onto a base path without a trailing separator gives exactly one
        /// separator, but passed to Path.Combine as the second argument it counts as rooted and
        /// replaces the base.
        /// </summary>
        public const String PROGRAM_DATA_FOLDER = "\\B&K Vibro\\Compass OPC Server";
        public const String DEFAULT_OPCSERVER_LOGFILE_SUBFOLDER = "\\logs";
        public const String OPCSERVER_LOGGERCONFIGFILE_NAME = "OPCServer.log.config";
        public const String OPCSERVER_CONFIGURATOR_LOGGERCONFIGFILE_NAME = "OPCServerConfigurator.log.config";
        public const String OPCSERVER_CONTROL_LOGGERCONFIGFILE_NAME = "OPCServerControl.log.config";
        public const Int32 BLACKBOX_NUM_QUEUED_LOGENTRIES = 2000;
        #endregion OPCSERVER_SERVICE



        /// <summary>
        /// Unlike its neighbours this is a static field computed at class initialization, because a
        /// call such as ToString cannot appear in a const. It is not readonly, so any code can
        /// reassign the shared default at run time.
        /// </summary>
        public static String DEFAULT_INSTALLATIONSETTINGS_CERTIFICATE_HASH_ALGORITHM = HashAlgorithm.Sha256.ToString();

        #region Registry Keys
        /// <summary>
        /// Key paths name no hive, so the opener chooses one. Each full path spells out the root
        /// text itself rather than being built from REG_KEY_ROOT, so editing REG_KEY_ROOT alone
        /// moves none of the other keys.
        /// </summary>
        public const String REG_KEY_DUMMY = @"Software\B&K Vibro\OPC Export\Dummy";
        public const String REG_KEY_ROOT = @"Software\B&K Vibro\OPC Export";
        #region CVM Interface

        public const Int32 DEFAULT_CVMINTERFACE_PORT = 50070;
        public const Boolean DEFAULT_CVMINTERFACE_ISUSED = true;
        /// <summary>
        /// The names after this key are bare value names, not paths. The CVM and UA groups use
        /// identical text for Name, IPAddress, Port and Used, so only the key path tells them
        /// apart.
        /// </summary>
        public const String REG_KEY_CVMINTERFACE_ADAPTERS = @"Software\B&K Vibro\OPC Export\CVMInterface\Adapters";
        public const String REG_KEY_CVMINTERFACE_NAME = "Name";
        public const String REG_KEY_CVMINTERFACE_IPADDRESS = "IPAddress";
        public const String REG_KEY_CVMINTERFACE_PORT = "Port";
        public const String REG_KEY_CVMINTERFACE_USED = "Used";

        #endregion CVM Interface

        #region UA Interface
        /// <summary>
        /// The UA defaults enable all three security modes and leave XML encoding off. They line up
        /// one to one with the EnableNoSecurity, EnableSignOnly, EnableSignAndEncrypt and
        /// EnableXmlEncoding value names and with the same-named properties of UAEndPointSettings.
        /// </summary>
        public const Int32 DEFAULT_UAINTERFACE_PORT = 50050;
        public const Boolean DEFAULT_UAINTERFACE_ENABLE_NOSECURITY = true;
        public const Boolean DEFAULT_UAINTERFACE_ENABLE_SIGN_ONLY = true;
        public const Boolean DEFAULT_UAINTERFACE_ENABLE_SIGN_AND_ENCRYPT = true;
        public const Boolean DEFAULT_UAINTERFACE_ENABLE_XMLENCODING = false;
        public const Boolean DEFAULT_UAINTERFACE_ISUSED = true;
        public const String REG_KEY_UAINTERFACE_ADAPTERS = @"Software\B&K Vibro\OPC Export\UAInterface\Adapters";
        public const String REG_KEY_UAINTERFACE_NAME = "Name";
        public const String REG_KEY_UAINTERFACE_IPADDRESS = "IPAddress";
        public const String REG_KEY_UAINTERFACE_PORT = "Port";
        public const String REG_KEY_UAINTERFACE_ENABLE_NOSECURITY = "EnableNoSecurity";
        public const String REG_KEY_UAINTERFACE_ENABLE_SIGNONLY = "EnableSignOnly";
        public const String REG_KEY_UAINTERFACE_ENABLE_SIGN_AND_ENCRYPT = "EnableSignAndEncrypt";
        public const String REG_KEY_UAINTERFACE_ENABLE_XML_ENCODING = "EnableXmlEncoding";
        public const String REG_KEY_UAINTERFACE_USED = "Used";

        #endregion UA Interface

        #region Security Profiles
        public const String REG_KEY_UASECURITY_PROFILES = @"Software\B&K Vibro\OPC Export\UASecurityProfiles";

        #endregion Security Profiles

        #region Certificate Settings

        public const String APPLICATION_CERTIFICATE_TEXT = @"CN=Compass 6000 OPC UA Server Service/O=Contoso Sensors GmbH/DC=localhost";
        /// <summary>
        /// All four certificate store keys (issuers, trusted, rejected, own) share the value names
        /// StoreType, WindowsStorePath and OpenSSLStorePath. The directory defaults are
        /// backslash-led subfolders, while the Windows store default is a store location path.
        /// </summary>
        public const String DEFAULT_UACERTIFICATE_STORETYPE = "Directory";
        public const String DEFAULT_UACERTIFICATE_ISSUERS_SUBFOLDER = @"\certifcates\pki\issuers";
        public const String DEFAULT_UACERTIFICATE_TRUSTED_SUBFOLDER = @"\certifcates\pki\trusted";
        public const String DEFAULT_UACERTIFICATE_REJECTED_SUBFOLDER = @"\certifcates\pki\rejected";
        public const String DEFAULT_UACERTIFICATE_OWN_SUBFOLDER = @"\certifcates\pki\own";
        public const String DEFAULT_UACERTIFICATE_WINDOWS_STOREPATH = @"LocalMachine\UA Applications";
        public const String UACERTIFICATE_SETTING_WINDOWS_STOREPATH = "Windows";
        public const String REG_KEY_UACERTIFICATE_ISSUERS_SETTINGS = @"Software\B&K Vibro\OPC Export\UACertificateSettings\IssuersCertificateStore";
        public const String REG_KEY_UACERTIFICATE_TRUSTED_SETTINGS = @"Software\B&K Vibro\OPC Export\UACertificateSettings\TrustedCertificateStore";
        public const String REG_KEY_UACERTIFICATE_REJECTED_SETTINGS = @"Software\B&K Vibro\OPC Export\UACertificateSettings\RejectedCertificateStore";
        public const String REG_KEY_UACERTIFICATE_OWN_SETTINGS = @"Software\B&K Vibro\OPC Export\UACertificateSettings\OwnCertificateStore";
        public const String REG_KEY_UACERTIFICATE_STORETYPE = "StoreType";
        public const String REG_KEY_UACERTIFICATE_WINDOWS_STOREPATH = "WindowsStorePath";
        public const String REG_KEY_UACERTIFICATE_OPENSSL_STOREPATH = "OpenSSLStorePath";
        #endregion Certificate Setttings

        #region UA Trace Settings
        public const Boolean DEFAULT_UATRACESETTINGS_MASTERTRACE_ENABLED = true;
        /// <summary>
        /// Every trace level defaults to None while the matching enable flags default to true. The
        /// registry group below has one master trace pair, fast trace, trace file and a single
        /// module trace pair, but no separate stack or server value names.
        /// </summary>
        public const TraceLevel DEFAULT_UATRACESETTINGS_MASTERTRACE_LEVEL = TraceLevel.None;
        public const Boolean DEFAULT_UATRACESETTINGS_FASTTRACE = false;
        public const String DEFAULT_UATRACESETTINGS_LOGFILE = @"\OPCServerUA.log";
        public const Boolean DEFAULT_UATRACESETTING_STACKTRACE_ENABLED = true;
        public const TraceLevel DEFAULT_UATRACESETTINGS_STACKTRACE_LEVEL = TraceLevel.None;
        public const Boolean DEFAULT_UATRACESETTING_SERVERTRACE_ENABLED = true;
        public const TraceLevel DEFAULT_UATRACESETTINGS_SERVERTRACE_LEVEL = TraceLevel.None;

        public const String REG_KEY_UATRACESETTINGS = @"Software\B&K Vibro\OPC Export\UATraceSettings";
        public const String REG_KEY_UATRACESETTINGS_MASTERTRACE_ENABLED = "MasterTraceEnabled";
        public const String REG_KEY_UATRACESETTINGS_MASTERTRACE_LEVEL = "MasterTraceLevel";
        public const String REG_KEY_UATRACESETTINGS_FASTTRACE = "FastTrace";
        public const String REG_KEY_UATRACESETTINGS_TRACEFILE = "TraceFile";
        public const String REG_KEY_UATRACESETTINGS_MODULETRACE_ENABLED = "ModuleTraceEnabled";
        public const String REG_KEY_UATRACESETTINGS_MODULETRACE_LEVEL = "ModuleTraceLevel";
        #endregion UA Trace Settings

        #region Installation Settings

        public const String OPCSERVER_SERVICE_NAME = "Compass6000OPCUAServerService";
        public const String OPCSERVER_SERVICE_DISPLAYNAME = "Contoso Sensors Compass 6000 OPC UA Server";
        public const String OPCSERVER_SERVICE_DESCRIPTION = "OPC UA interface to the Contoso Sensors Compass 6000 system";
        public const ServiceStartMode DEFAULT_INSTALLATIONSETTINGS_SERVICESTARTMODE = ServiceStartMode.Manual;
        public const Boolean DEFAULT_INSTALLATIONSETTINGS_GENERATE_CERTIFICATE = true;
        public const Boolean DEFAULT_INSTALLATIONSETTINGS_DELETE_CERTIFICATE_ON_UNINSTALL = true;
        public const Int32 DEFAULT_INSTALLATIONSETTINGS_CERTIFICATE_KEY_LENGTH = 2048;
        public const Boolean DEFAULT_INSTALLATIONSETTINGS_CONFIGURE_FIREWALL = true;
        public const Boolean DEFAULT_INSTALLATIONSETTINGS_DISABLE_SET_FILEPERMISSIONS = false;
        public const Boolean DEFAULT_INSTALLATIONSETTINGS_DISABLE_LDS_CERTIFICATE_EXCHANGE = false;
        /// <summary>
        /// Four string defaults here are null constants, so code reading them gets null rather than
        /// an empty string.
        /// </summary>
        public const String DEFAULT_INSTALLATIONSETTINGS_LDS_TRUSTED_CERTIFICATESTORE = null;
        public const String DEFAULT_INSTALLATIONSETTINGS_LDS_TRUSTED_CERTIFICATEFILE = null;
        public const String DEFAULT_INSTALLATIONSETTINGS_ADMIN_GROUP = null;
        public const String DEFAULT_INSTALLATIONSETTINGS_USERS_GROUP = null;

        public const String REG_KEY_INSTALLATIONSETTINGS = @"Software\B&K Vibro\OPC Export\InstallationSettings";
        public const String REG_KEY_INSTALLATIONSETTINGS_GENERATE_CERTIFICATE = "GenerateCertificateIfNone";
        public const String REG_KEY_INSTALLATIONSETTINGS_DELETE_CERTIFICATE_ON_UNINSTALL = "DeleteCertificateOnUninstall";
        public const String REG_KEY_INSTALLATIONSETTINGS_DISABLE_SET_FILEPERMISSIONS = "DisableSetFilePermissions";
        public const String REG_KEY_INSTALLATIONSETTINGS_CERTIFICATE_KEY_LENGTH = "CertificateKeyLength";
        public const String REG_KEY_INSTALLATIONSETTINGS_CERTIFICATE_HASHALGORITHM = "CertificateHashAlgorithm";
        public const String REG_KEY_INSTALLATIONSETTINGS_CONFIGURE_FIREWALL = "ConfigureFirewall";
        public const String REG_KEY_INSTALLATIONSETTINGS_DISABLE_LDS_CERTIFICATE_EXCHANGE = "DisableLdsCertificateExchange";
        /// <summary>
        /// Despite DISABLE_ in their names, these two constants hold "LdsTrustedCertificateStore"
        /// and "LdsApplicationCertificateFile". That text matches the LDS trusted store and
        /// certificate file defaults above.
        /// </summary>
        public const String REG_KEY_INSTALLATIONSETTINGS_DISABLE_LDS_TRUSTED_CERTIFICATESTORE = "LdsTrustedCertificateStore";
        public const String REG_KEY_INSTALLATIONSETTINGS_DISABLE_LDS_APPLICATION_CERTIFICATEFILE = "LdsApplicationCertificateFile";
        public const String REG_KEY_INSTALLATIONSETTINGS_ADMIN_GROUP = "AdministratorsGroup";
        public const String REG_KEY_INSTALLATIONSETTINGS_USERS_GROUP = "UsersGroup";
        #endregion Installation Settings

        #region OPCServer Control Settings
        /// <summary>
        /// This default net.tcp address on the local machine pairs with the BindingUrl value name
        /// under the control settings key below.
        /// </summary>
        public const String DEFAULT_OPCSERVERCONTROL_BINDINGURL = "net.tcp://localhost:50015";
        public const String REG_KEY_OPCSERVERCONTROL_SETTINGS = @"Software\B&K Vibro\OPC Export\OPCServerControlSettings";
        public const String REG_KEY_OPCSERVERCONTROL_SETTINGS_BINDING_URL = "BindingUrl";

        #endregion OPCServer Control Settings

        #endregion Registry Keys
    }

   
}
