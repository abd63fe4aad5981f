/*
 * Reads, writes, merges and logs the OPC server's configuration, all kept in one key tree under
 * HKEY_LOCAL_MACHINE. Public entry points build default settings from the live network adapters,
 * store a settings object by group, restore it by group, or refresh an edited one against the
 * adapters present now. The user group (CVM endpoints, UA endpoints, security profiles) is deleted
 * and rewritten on every store. The non-user group (certificate stores, trace, control URL) is
 * written only when its key holds no values yet. The private per-section init, store and restore
 * helpers all run through readSubKeyNames, readSubKeyValues and tryDeleteKey, which convert every
 * registry value to a string.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using log4net;
using NormeTra.UaBase;
using NormeTra.UaSchema;
using System.IO;
using System.Net;
using System.Diagnostics;
using NorsaVex.OPCServer.TCPLib;
using TraceLevel = NormeTra.UaSchema.TraceLevel;

namespace NorsaVex.OPCServer.OPCServerConfiguration
{
    /// <summary>
    /// Declares no fields, so every call reads or writes the registry afresh and separate instances
    /// always see the same stored state.
    /// </summary>
    public class OPCServerConfigurationManager
    {
        /// <summary>
        /// Writes every non-null section of the settings to the log at Info level. Sections that
        /// are null are skipped without a line. Adapter names and IP addresses are not logged. Any
        /// exception is logged and swallowed, and the lines already written stay in the log.
        /// </summary>
        public void dumpAllSettings(OPCServerSettings settings)
        {
            try
            {
                Logger.Log.Info("------  settings ------");
                // A null settings object produces only the header line and the footer line.
                if (settings != null)
                {
                    // CVM endpoint settings
                    if (settings.CVMEndPointSettings != null)
                    {
                        Logger.Log.Info("CVM endpoint settings");
                        foreach (CVMEndPointSettings endPointSettings in settings.CVMEndPointSettings)
                        {
                            Logger.Log.Info(String.Format("   AdapterId: {0}", endPointSettings.AdapterId));
                            Logger.Log.Info(String.Format("      Port: {0}", endPointSettings.Port));
                            Logger.Log.Info(String.Format("      IsUsed: {0}", endPointSettings.IsUsed));
                        }
                    }

                    // UA endpoint settings
                    if (settings.UAEndPointSettings != null)
                    {
                        // Section headers after the first start with "\n\r" so each section is set
                        // apart in the log output.
                        Logger.Log.Info("\n\rUA endpoint settings");
                        foreach (UAEndPointSettings endPointSettings in settings.UAEndPointSettings)
                        {
                            Logger.Log.Info(String.Format("   AdapterId: {0}", endPointSettings.AdapterId));
                            Logger.Log.Info(String.Format("      Port: {0}", endPointSettings.Port));
                            Logger.Log.Info(String.Format("      EnableNoSecurity: {0}", endPointSettings.EnableNoSecurity));
                            Logger.Log.Info(String.Format("      EnableSignOnly: {0}", endPointSettings.EnableSignOnly));
                            Logger.Log.Info(String.Format("      EnableSignAndEncrypt: {0}", endPointSettings.EnableSignAndEncrypt));
                            Logger.Log.Info(String.Format("      EnableXMLEncoding: {0}", endPointSettings.EnableXmlEncoding));
                            Logger.Log.Info(String.Format("      IsUsed: {0}", endPointSettings.IsUsed));
                        }
                    }
                    // UA security profile settings
                    if (settings.UASecurityProfiles != null)
                    {
                        Logger.Log.Info("\n\rUA security profiles");
                        foreach (SecurityProfile securityProfile in settings.UASecurityProfiles)
                        {
                            Logger.Log.Info(String.Format("   ProfileUri {0} Enabled: {1}", securityProfile.ProfileUri, securityProfile.Enabled));
                        }
                    }
                    // UA certificate store settings
                    if (settings.UAIssuerCertificatesStore != null)
                    {
                        Logger.Log.Info(String.Format("\n\rUA Issuer Certificate Store StoreType: {0}, OpenSSLStorePath: {1}, WindowsStorePath: {2}",
                            settings.UAIssuerCertificatesStore.StoreType, settings.UAIssuerCertificatesStore.OpenSSLStorePath, settings.UAIssuerCertificatesStore.WindowsStorePath));
                    }
                    if (settings.UATrustedCertificatesStore != null)
                    {
                        Logger.Log.Info(String.Format("\n\rUA Trusted Certificate Store StoreType: {0}, OpenSSLStorePath: {1}, WindowsStorePath: {2}",
                            settings.UATrustedCertificatesStore.StoreType, settings.UATrustedCertificatesStore.OpenSSLStorePath, settings.UATrustedCertificatesStore.WindowsStorePath));
                    }
                    if (settings.UARejectedCertificatesStore != null)
                    {
                        Logger.Log.Info(String.Format("\n\rUA Rejected Certificate Store StoreType: {0}, OpenSSLStorePath: {1}, WindowsStorePath: {2}",
                            settings.UARejectedCertificatesStore.StoreType, settings.UARejectedCertificatesStore.OpenSSLStorePath, settings.UARejectedCertificatesStore.WindowsStorePath));
                    }
                    if (settings.UAApplicationCertificateStore != null)
                    {
                        Logger.Log.Info(String.Format("\n\rUA Application Certificate Store StoreType: {0}, OpenSSLStorePath: {1}, WindowsStorePath: {2}",
                            settings.UAApplicationCertificateStore.StoreType, settings.UAApplicationCertificateStore.OpenSSLStorePath, settings.UAApplicationCertificateStore.WindowsStorePath));
                    }
                    // UA trace settings
                    if (settings.UATraceSettings != null)
                    {
                        Logger.Log.Info("\n\rUA trace settings");
                        Logger.Log.Info(String.Format("   MasterTraceEnabled: {0}", settings.UATraceSettings.MasterTraceEnabled));
                        Logger.Log.Info(String.Format("   DefaultTraceLevel: {0}", settings.UATraceSettings.DefaultTraceLevel));
                        Logger.Log.Info(String.Format("   TraceFile: {0}", settings.UATraceSettings.TraceFile));
                        Logger.Log.Info(String.Format("   FastTrace: {0}", settings.UATraceSettings.FastTrace));
                        // ModuleSettings is iterated without a null check. A null array throws
                        // here, the catch below logs it, and the control and installation sections
                        // are then not logged.
                        foreach (ModuleTraceSettings moduleTraceSettings in settings.UATraceSettings.ModuleSettings)
                        {
                            Logger.Log.Info(String.Format("   Module: {0} TraceEnabled: {1}, TraceLevel: {2}", moduleTraceSettings.ModuleName, moduleTraceSettings.TraceEnabled, moduleTraceSettings.TraceLevel));
                        }
                    }
                    // OPC Server Control settings
                    if (settings.OPCServerControlSettings != null)
                    {
                        Logger.Log.Info(String.Format("\n\rOPC Server Control Binding Url: {0}", settings.OPCServerControlSettings.BindingUrl));
                    }
                    // Installation settings
                    if (settings.InstallationSettings != null)
                    {
                        Logger.Log.Info("\n\rInstallation settings");
                        Logger.Log.Info(String.Format("   InstallAsService: {0}", settings.InstallationSettings.InstallAsService));
                        Logger.Log.Info(String.Format("   ServiceName: {0}", settings.InstallationSettings.ServiceName));
                        Logger.Log.Info(String.Format("   ServiceDescription: {0}", settings.InstallationSettings.ServiceDescription));
                        Logger.Log.Info(String.Format("   ServiceStartMode: {0}", settings.InstallationSettings.ServiceStartMode));
                        Logger.Log.Info(String.Format("   GenerateCertificateIfNone: {0}", settings.InstallationSettings.GenerateCertificateIfNone));
                        Logger.Log.Info(String.Format("   DeleteCertificateOnUninstall: {0}", settings.InstallationSettings.DeleteCertificateOnUninstall));
                        Logger.Log.Info(String.Format("   DisableSetFilePermissions: {0}", settings.InstallationSettings.DisableSetFilePermissions));
                        Logger.Log.Info(String.Format("   CertificateKeyLength: {0}", settings.InstallationSettings.CertificateKeyLength));
                        Logger.Log.Info(String.Format("   CertificateHashAlgorithm: {0}", settings.InstallationSettings.CertificateHashAlgorithm));
                        Logger.Log.Info(String.Format("   ConfigureFirewall: {0}", settings.InstallationSettings.ConfigureFirewall));
                        Logger.Log.Info(String.Format("   DisableLdsCertificateExchange: {0}", settings.InstallationSettings.DisableLdsCertificateExchange));
                        Logger.Log.Info(String.Format("   LdsTrustedCertificateStore: {0}", settings.InstallationSettings.LdsTrustedCertificateStore));
                        Logger.Log.Info(String.Format("   LdsApplicationCertificateFile: {0}", settings.InstallationSettings.LdsApplicationCertificateFile));
                        Logger.Log.Info(String.Format("   AdministratorsGroup: {0}", settings.InstallationSettings.AdministratorsGroup));
                        Logger.Log.Info(String.Format("   UsersGroup: {0}", settings.InstallationSettings.UsersGroup));
                    }
                }
                Logger.Log.Info("------  end of settings ------\n\r");
            }
            catch (Exception ex)
            {
                // Shared error pattern: new StackFrame() with no arguments is the current frame,
                // so the message starts with this method's name, then the exception type, source
                // and message. The stack trace goes to Debug level, and the exception is not
                // rethrown.
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Bit flags tested with a bitwise AND. USER_SETTINGS (1) and NON_USER_SETTINGS (16) use
        /// separate bits, so one value can select either group or both.
        /// </summary>
        public enum SETTINGS_GROUP
        {
            USER_SETTINGS = 1,
            NON_USER_SETTINGS = 16,
            /// <summary>
            /// ALL is 17, which is 1 | 16. For ALL both checks pass: 17 &amp; 1 == 1 and 17 &amp;
            /// 16 == 16.
            /// </summary>
            ALL = 17,
            // The configurator's names: the edited settings, the ones written once and kept, both.
            CURRENT_SETTINGS = USER_SETTINGS,
            /// <summary>
            /// The aliases share their values with the names above, so CURRENT_SETTINGS and
            /// USER_SETTINGS compare equal and select the same group.
            /// </summary>
            PERSISTED_SETTINGS = NON_USER_SETTINGS,
            CURRENT_AND_PERSISTED_SETTINGS = ALL
        };

        /// <summary>
        /// Restores both groups plus the installation settings. Returns null if any part is
        /// missing, so a caller either gets a complete object or nothing.
        /// </summary>
        public OPCServerSettings restoreAllSettings()
        {
            OPCServerSettings settings;
            // consolidateAdapters is false here, so stored adapters no longer present are dropped
            // and newly present adapters are not added. Only adapters that are both stored and
            // live remain.
            if ((settings = restoreConfigurationSettings(SETTINGS_GROUP.ALL, false)) == null) return null;
            // The installation settings are attached only after the rest of the configuration has
            // been restored. A null result here also discards the restored configuration.
            if ((settings.InstallationSettings = restoreInstallationSettings()) == null) return null;
            return settings;
        }

        /// <summary>
        /// Builds settings from defaults without touching the registry. The user group is always
        /// filled from the current adapters. The non-user group is filled only when all is true,
        /// and is null otherwise.
        /// </summary>
        public OPCServerSettings initDefaultConfigurationSettings(bool all)
        {
            // Base folder under the machine-wide application-data folder. The certificate and log
            // paths below append further folders to it with literal backslashes.
            string msdataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + Path.DirectorySeparatorChar + @"Fabrikam Instruments" + Path.DirectorySeparatorChar + @"Compass OPC Server";
            OPCServerSettings settings = new OPCServerSettings();
            // CVM endpoint settings
            settings.CVMEndPointSettings = initDefaultCVMEndPointSettings();
            // UA endpoint settings
            settings.UAEndPointSettings = initDefaultUAEndPointSettings();
            // UA security profiles
            settings.UASecurityProfiles = initDefaultUASecurityProfilesSettings();
            // Each certificate store gets its own folder under the same base. All four share the
            // same WindowsStorePath set in initDefaultUACertificateStoreSettings.
            if (all)
            {
                // UA certificate store settings
                settings.UAIssuerCertificatesStore = initDefaultUACertificateStoreSettings(msdataFolder + @"\certifcates\pki\issuers");
                settings.UATrustedCertificatesStore = initDefaultUACertificateStoreSettings(msdataFolder + @"\certifcates\pki\trusted");
                settings.UARejectedCertificatesStore = initDefaultUACertificateStoreSettings(msdataFolder + @"\certifcates\pki\rejected");
                settings.UAApplicationCertificateStore = initDefaultUACertificateStoreSettings(msdataFolder + @"\certifcates\pki\own");
                // UA trace settings
                settings.UATraceSettings = initDefaultUATraceSettings(msdataFolder + @"\logs");
                // OPC Server Control settings
                settings.OPCServerControlSettings = initDefaultOPCServerControlSettings();
                Logger.Log.Info("all configuration settings initialized to default");
            }
            else
            {
                // These fields are set to null so a later storeConfigurationSettings call with
                // them skips their sections, because each store helper does nothing for a null
                // argument.
                settings.UAIssuerCertificatesStore = null;
                settings.UATrustedCertificatesStore = null;
                settings.UARejectedCertificatesStore = null;
                settings.UAApplicationCertificateStore = null;
                settings.UATraceSettings = null;
                settings.OPCServerControlSettings = null;
                Logger.Log.Info("visible configuration settings initialized to default");
            }
            return settings;
        }

        /// <summary>
        /// Writes the groups selected by settingsGroup under HKLM and returns true only when all
        /// selected writes finished without an exception. A failure part way leaves the keys
        /// already written in place and returns false.
        /// </summary>
        public bool storeConfigurationSettings(OPCServerSettings settings, SETTINGS_GROUP settingsGroup)
        {
            bool success = false;
            try
            {
                // Returns false without writing when settings is null or the HKLM write probe
                // fails.
                if (settings != null && isRegistryAccessible())
                {
                    // store user configuration
                    if ((settingsGroup & SETTINGS_GROUP.USER_SETTINGS) == SETTINGS_GROUP.USER_SETTINGS)
                    {
                        // CVM endpoint settings
                        storeCVMEndPointSettings(settings.CVMEndPointSettings);
                        // UA endpoint settings
                        storeUAEndPointSettings(settings.UAEndPointSettings);
                        // UA security profiles
                        storeUASecurityProfilesSettings(settings.UASecurityProfiles);
                    }

                    // store non user configuration
                    if ((settingsGroup & SETTINGS_GROUP.NON_USER_SETTINGS) == SETTINGS_GROUP.NON_USER_SETTINGS)
                    {
                        // UA certificate store settings for issuers
                        if (restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\IssuersCertificateStore") == null)
                        {
                            // Reached only when the existing key holds no values. A store that
                            // already has values keeps them, so certificate paths set by an
                            // earlier install survive a later store. The same rule applies to each
                            // non-user section below.
                            storeUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\IssuersCertificateStore", settings.UAIssuerCertificatesStore);
                        }
                        else
                        {
                            Logger.Log.Info("issuer certificate store settings exist, will not be overwritten");
                        }
                        // UA certificate store settings for trusted certificates
                        if (restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\TrustedCertificateStore") == null)
                        {
                            storeUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\TrustedCertificateStore", settings.UATrustedCertificatesStore);
                        }
                        else
                        {
                            Logger.Log.Info("trusted certificate store settings exist, will not be overwritten");
                        }
                        // UA certificate store settings for rejected certificates
                        if (restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\RejectedCertificateStore") == null)
                        {
                            storeUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\RejectedCertificateStore", settings.UARejectedCertificatesStore);
                        }
                        else
                        {
                            Logger.Log.Info("rejected certificate store settings exist, will not be overwritten");
                        }
                        // UA certificate store settings for own certificate
                        if (restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\OwnCertificateStore") == null)
                        {
                            storeUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\OwnCertificateStore", settings.UAApplicationCertificateStore);
                        }
                        else
                        {
                            Logger.Log.Info("application certificate store settings exist, will not be overwritten");
                        }
                        // UA trace settings
                        if (restoreUATraceSettings() == null)
                        {
                            // Whether trace settings exist is decided by the master key's own
                            // values; module subkeys alone do not count.
                            storeUATraceSettings(settings.UATraceSettings);
                        }
                        else
                        {
                            Logger.Log.Info("UA trace settings exist, will not be overwritten");
                        }
                        // OPC Server Control settings
                        if (restoreOPCServerControlSettings() == null)
                        {
                            // Like the sections above, a null section in the argument writes
                            // nothing here, because storeOPCServerControlSettings ignores null.
                            storeOPCServerControlSettings(settings.OPCServerControlSettings);
                        }
                        else
                        {
                            Logger.Log.Info("OPC Server Control settings exist, will not be overwritten");
                        }

                    }
                    // Set only after every selected section has been written or deliberately
                    // skipped.
                    success = true;
                    Logger.Log.Info("configuration settings stored");
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return success;
        }

        public OPCServerSettings restoreConfigurationSettings(SETTINGS_GROUP settingsGroup, bool consolidateAdapters)
        {
            // Each section is assigned and tested in a single step. The first null result discards
            // everything restored so far and returns null. With no stored adapter subkeys,
            // restoreCVMEndPointSettings returns null, so the user group fails when nothing has
            // been stored yet. Within the non-user group the own certificate store is read first,
            // then issuers, trusted, rejected, trace and control.
            OPCServerSettings settings = new OPCServerSettings();

            // restore user configuration
            if ((settingsGroup & SETTINGS_GROUP.USER_SETTINGS) == SETTINGS_GROUP.USER_SETTINGS)
            {
                // CVM endpoint settings
                if ((settings.CVMEndPointSettings = restoreCVMEndPointSettings(consolidateAdapters)) == null) return null;
                // UA endpoint settings
                if ((settings.UAEndPointSettings = restoreUAEndPointSettings(consolidateAdapters)) == null) return null;
                // UA security profiles
                if ((settings.UASecurityProfiles = restoreUASecurityProfilesSettings()) == null) return null;
            }

            // restore non user configuration
            if ((settingsGroup & SETTINGS_GROUP.NON_USER_SETTINGS) == SETTINGS_GROUP.NON_USER_SETTINGS)
            {
                // UA certificate store settings for own certificate
                if ((settings.UAApplicationCertificateStore = restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\OwnCertificateStore")) == null) return null;
                // UA certificate store settings for issuers
                if ((settings.UAIssuerCertificatesStore = restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\IssuersCertificateStore")) == null) return null;
                // UA certificate store settings for trusted certificates
                if ((settings.UATrustedCertificatesStore = restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\TrustedCertificateStore")) == null) return null;
                // UA certificate store settings for rejected certificates
                if ((settings.UARejectedCertificatesStore = restoreUACertificateStoreSettings(@"Software\Fabrikam Instruments\OPC Export\UACertificateSettings\RejectedCertificateStore")) == null) return null;
                // UA trace settings
                if ((settings.UATraceSettings = restoreUATraceSettings()) == null) return null;
                // OPC Server Control settings
                if ((settings.OPCServerControlSettings = restoreOPCServerControlSettings()) == null) return null;
                // Reached only when all six non-user sections came back non-null. A section's
                // restore returns null only when its key has no values; missing individual values
                // give a partly filled object instead.
                Logger.Log.Info("all configuration settings restored");
            }
            else
            {
                // Without the non-user flag these fields are left null, matching
                // initDefaultConfigurationSettings(false).
                settings.UAApplicationCertificateStore = null;
                settings.UAIssuerCertificatesStore = null;
                settings.UATrustedCertificatesStore = null;
                settings.UARejectedCertificatesStore = null;
                settings.UATraceSettings = null;
                settings.OPCServerControlSettings = null;
                Logger.Log.Info("visible configuration settings initialized to default");
            }

            return settings;
        }

        /// <summary>
        /// Removes the whole key tree used by this class, including installation settings and any
        /// leftover probe key. Nothing is deleted when the probe fails, and a failing delete is
        /// silently ignored.
        /// </summary>
        public void deleteAllConfigurationSettings()
        {
            Logger.Log.Info("try to delete all settings");
            if (isRegistryAccessible())
            {
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export");
            }
        }

        /// <summary>
        /// Rebuilds the endpoint lists against the adapters present now, keeping the user's port,
        /// usage and security choices for adapters that still exist. The argument must not be null,
        /// because its fields are read without a check.
        /// </summary>
        public OPCServerSettings RefreshConfigurationSettings(OPCServerSettings currentOPCServerSettings)
        {
            OPCServerSettings newOPCServerSettings = new OPCServerSettings();

            // refresh user configuration
            newOPCServerSettings.CVMEndPointSettings = RefreshCVMEndPointSettings(currentOPCServerSettings.CVMEndPointSettings);
            newOPCServerSettings.UAEndPointSettings = RefreshUAEndPointSettings(currentOPCServerSettings.UAEndPointSettings);
            // The security profiles are carried over as the same list object, so later changes to
            // either settings object show in both.
            newOPCServerSettings.UASecurityProfiles = currentOPCServerSettings.UASecurityProfiles;
            Logger.Log.Info("configuration settings refreshed");

            // Only the three user-group fields are assigned here; certificate stores, trace,
            // control and installation settings are not copied from the current object.
            return newOPCServerSettings;
        }

        /// <summary>
        /// Fixed installation defaults. Service name, description, start mode and
        /// install-as-service are never stored, and restoreInstallationSettings fills them with
        /// these same values.
        /// </summary>
        public InstallationSettings initDefaultInstallationSettings()
        {
            InstallationSettings settings = new InstallationSettings();
            settings.InstallAsService = true;
            settings.ServiceName = "Compass6000OPCUAServerService";
            settings.ServiceDescription = "OPC UA interface to the Fabrikam Instruments Compass 6000 system";
            settings.ServiceStartMode = ServiceStartMode.Automatic;
            settings.GenerateCertificateIfNone = true;
            settings.DeleteCertificateOnUninstall = true;
            // Key length and hash algorithm come from shared constants, so a change there changes
            // the default for new installations only. Stored values are left as they are.
            settings.CertificateKeyLength = OPCSERVER_DEFINITIONS.DEFAULT_INSTALLATIONSETTINGS_CERTIFICATE_KEY_LENGTH;
            settings.CertificateHashAlgorithm = OPCSERVER_DEFINITIONS.DEFAULT_INSTALLATIONSETTINGS_CERTIFICATE_HASH_ALGORITHM;
            settings.ConfigureFirewall = true;
            settings.DisableSetFilePermissions = false;
            settings.DisableLdsCertificateExchange = false;
            // These four stay null by default. storeInstallationSettings writes null as an empty
            // string.
            settings.LdsTrustedCertificateStore = null;
            settings.LdsApplicationCertificateFile = null;
            settings.AdministratorsGroup = null;
            settings.UsersGroup = null;
            Logger.Log.Info("installation settings initialized to default");
            return settings;
        }

        /// <summary>
        /// Replaces the installation key with the given values. Unlike the other store methods it
        /// has no try/catch, so a registry failure after the probe is passed on to the caller.
        /// </summary>
        public void storeInstallationSettings(InstallationSettings installationSettings)
        {
            if (installationSettings != null && isRegistryAccessible())
            {
                // Deleting the tree first means values absent from this object do not survive from
                // an earlier store.
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\InstallationSettings");
                RegistryKey regKey;
                regKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\InstallationSettings");
                // RegistryKey.SetValue stores a bool as a string through ToString, so the value
                // reads back as "True" or "False", which Convert.ToBoolean accepts.
                regKey.SetValue("GenerateCertificateIfNone", installationSettings.GenerateCertificateIfNone);
                regKey.SetValue("DeleteCertificateOnUninstall", installationSettings.DeleteCertificateOnUninstall);
                // CertificateKeyLength is read back with Convert.ToUInt16. A UInt16 is not an
                // Int32, so SetValue stores it as a string, and the string form parses back to the
                // same number.
                regKey.SetValue("CertificateKeyLength", installationSettings.CertificateKeyLength);
                regKey.SetValue("CertificateHashAlgorithm", installationSettings.CertificateHashAlgorithm);
                regKey.SetValue("ConfigureFirewall", installationSettings.ConfigureFirewall);
                regKey.SetValue("DisableSetFilePermissions", installationSettings.DisableSetFilePermissions);
                regKey.SetValue("DisableLdsCertificateExchange", installationSettings.DisableLdsCertificateExchange);
                // A null is written as an empty string, so after a round trip the restored
                // property is "" rather than null.
                if (installationSettings.LdsTrustedCertificateStore != null)
                {
                    regKey.SetValue("LdsTrustedCertificateStore", installationSettings.LdsTrustedCertificateStore);
                }
                else
                {
                    regKey.SetValue("LdsTrustedCertificateStore", string.Empty);
                }
                if (installationSettings.LdsApplicationCertificateFile != null)
                {
                    regKey.SetValue("LdsApplicationCertificateFile", installationSettings.LdsApplicationCertificateFile);
                }
                else
                {
                    regKey.SetValue("LdsApplicationCertificateFile", string.Empty);
                }
                if (installationSettings.AdministratorsGroup != null)
                {
                    regKey.SetValue("AdministratorsGroup", installationSettings.AdministratorsGroup);
                }
                else
                {
                    regKey.SetValue("AdministratorsGroup", string.Empty);
                }
                if (installationSettings.UsersGroup != null)
                {
                    regKey.SetValue("UsersGroup", installationSettings.UsersGroup);
                }
                else
                {
                    regKey.SetValue("UsersGroup", string.Empty);
                }
                // Closed only after all values are written; the flag values and the four optional
                // strings go into this one key.
                regKey.Close();

                Logger.Log.Info("installation settings stored");
            }
        }

        /// <summary>
        /// Rebuilds installation settings from the registry. Returns null when the key is missing
        /// or has no values, because readSubKeyValues then yields an empty list.
        /// </summary>
        public InstallationSettings restoreInstallationSettings()
        {
            InstallationSettings installationSettings = null;
            try
            {
                List<string[]> keyValues;
                keyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\InstallationSettings");
                // A key that exists but holds no values counts as absent, the same as a missing
                // key.
                if (keyValues.Count > 0)
                {
                    installationSettings = new InstallationSettings();
                    // The four service fields are not in the registry and are always set to the
                    // values initDefaultInstallationSettings uses.
                    installationSettings.InstallAsService = true;
                    installationSettings.ServiceName = "Compass6000OPCUAServerService";
                    installationSettings.ServiceDescription = "OPC UA interface to the Fabrikam Instruments Compass 6000 system";
                    installationSettings.ServiceStartMode = ServiceStartMode.Automatic;
                    // Find returns null for an absent name, and indexing it throws
                    // NullReferenceException. The catch then returns the object filled so far,
                    // which is non-null even though later fields were never read.
                    installationSettings.GenerateCertificateIfNone = Convert.ToBoolean(keyValues.Find(x => x[0] == "GenerateCertificateIfNone")[1]);
                    installationSettings.DeleteCertificateOnUninstall = Convert.ToBoolean(keyValues.Find(x => x[0] == "DeleteCertificateOnUninstall")[1]);
                    installationSettings.DisableSetFilePermissions = Convert.ToBoolean(keyValues.Find(x => x[0] == "DisableSetFilePermissions")[1]);
                    installationSettings.CertificateKeyLength = Convert.ToUInt16(keyValues.Find(x => x[0] == "CertificateKeyLength")[1]);
                    // The hash algorithm is kept as the stored text with no conversion or check.
                    installationSettings.CertificateHashAlgorithm = keyValues.Find(x => x[0] == "CertificateHashAlgorithm")[1];
                    installationSettings.ConfigureFirewall = Convert.ToBoolean(keyValues.Find(x => x[0] == "ConfigureFirewall")[1]);
                    installationSettings.DisableLdsCertificateExchange = Convert.ToBoolean(keyValues.Find(x => x[0] == "DisableLdsCertificateExchange")[1]);
                    // Unlike the required values above, these four are read only if present, so
                    // older keys without them still restore and leave the properties null.
                    if (keyValues.Find(x => x[0] == "LdsTrustedCertificateStore") != null)
                    {
                        installationSettings.LdsTrustedCertificateStore = keyValues.Find(x => x[0] == "LdsTrustedCertificateStore")[1];
                    }
                    if (keyValues.Find(x => x[0] == "LdsApplicationCertificateFile") != null)
                    {
                        installationSettings.LdsApplicationCertificateFile = keyValues.Find(x => x[0] == "LdsApplicationCertificateFile")[1];
                    }
                    if (keyValues.Find(x => x[0] == "AdministratorsGroup") != null)
                    {
                        installationSettings.AdministratorsGroup = keyValues.Find(x => x[0] == "AdministratorsGroup")[1];
                    }
                    if (keyValues.Find(x => x[0] == "UsersGroup") != null)
                    {
                        installationSettings.UsersGroup = keyValues.Find(x => x[0] == "UsersGroup")[1];
                    }
                    Logger.Log.Info("installation settings restored");
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return installationSettings;
        }

        /// <summary>
        /// Probes write access to HKLM by creating and then deleting a throwaway subkey. Returns
        /// false if creating it throws, for example when the process lacks permission to write to
        /// HKLM.
        /// </summary>
        public bool isRegistryAccessible()
        {
            bool available = false;
            try
            {
                // CreateSubKey also creates any missing parent keys, so after a successful probe
                // the parent key tree exists even though the probe key itself is deleted again.
                Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\Dummy");
                available = true;
                // The result is already decided before this step; a failing delete is swallowed in
                // tryDeleteKey and does not change it.
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\Dummy");
            }
            catch
            {
                Logger.Log.Error("registry not accessible");
            }
            return available;
        }

        // TCP CVM endpoint settings
        private List<CVMEndPointSettings> initCVMEndPointSettings()
        {
            // One entry per adapter returned by TCPHelper.GetAdapterProperties, each with the
            // default CVM port and IsUsed false. Status is the adapter status as text, which the
            // merge code later overwrites with "NEW" or "NOT AVAILABLE".
            List<CVMEndPointSettings> cvmEndPointSettingsList = new List<CVMEndPointSettings>();
            foreach (TCPAdapterProperties adapterProperties in TCPHelper.GetAdapterProperties())
            {
                cvmEndPointSettingsList.Add(new CVMEndPointSettings
                {
                    AdapterId = adapterProperties.Id,
                    InterfaceName = adapterProperties.Name,
                    IPAddress = adapterProperties.IPAddress,
                    Port = OPCSERVER_DEFINITIONS.DEFAULT_CVMINTERFACE_PORT,
                    IsUsed = false,
                    Status = adapterProperties.Status.ToString()
                });
            }
            return cvmEndPointSettingsList;
        }

        /// <summary>
        /// The live adapter list used as the baseline by the restore and refresh methods. Every
        /// adapter is marked used, so an adapter seen for the first time is enabled by default.
        /// </summary>
        private List<CVMEndPointSettings> initDefaultCVMEndPointSettings()
        {
            List<CVMEndPointSettings> cvmEndPointSettingsList = initCVMEndPointSettings();
            foreach (CVMEndPointSettings cvmEndPointSetting in cvmEndPointSettingsList)
            {
                cvmEndPointSetting.IsUsed = true;
            }

            return cvmEndPointSettingsList;
        }

        /// <summary>
        /// Rewrites the CVM adapter subtree from the list. Does nothing for a null list; an empty
        /// list removes all stored adapters.
        /// </summary>
        private void storeCVMEndPointSettings(List<CVMEndPointSettings> endPointSettings)
        {
            if (endPointSettings != null)
            {
                // The whole Adapters subtree is deleted first, so adapters missing from the list
                // are removed from the registry.
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\CVMInterface\Adapters");
                foreach (CVMEndPointSettings endPointSetting in endPointSettings)
                {
                    // Entries marked "NOT AVAILABLE" are not written, so an adapter that has gone
                    // away is forgotten at the next store. Entries marked "NEW" are written like
                    // any other.
                    if (endPointSetting.Status != "NOT AVAILABLE")
                    {
                        RegistryKey regKey;
                        // The subkey is named after the AdapterId. Two entries with the same id
                        // write to one subkey, and the later entry's values win.
                        regKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\CVMInterface\Adapters\" + endPointSetting.AdapterId);
                        regKey.SetValue("Name", endPointSetting.InterfaceName);
                        regKey.SetValue("IPAddress", endPointSetting.IPAddress);
                        // Port is an Int32, so SetValue stores it as a DWORD. readSubKeyValues
                        // turns it back into decimal text, for example 5000 becomes "5000", which
                        // Convert.ToInt32 parses.
                        regKey.SetValue("Port", endPointSetting.Port);
                        regKey.SetValue("Used", endPointSetting.IsUsed);
                        regKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Merges the stored CVM adapters with the live ones. Returns null when no adapter subkeys
        /// are stored. On an exception it returns the list built so far, or null if the failure
        /// came before the list was created.
        /// </summary>
        private List<CVMEndPointSettings> restoreCVMEndPointSettings(bool consolidateAdapters)
        {
            List<CVMEndPointSettings> cvmEndPointSettingsList = null;
            try
            {
                List<CVMEndPointSettings> defaultCVMEndPointSettingsList = initDefaultCVMEndPointSettings();
                // A missing key gives an empty array from readSubKeyNames, so the list stays null.
                string[] networkAdapterIds = readSubKeyNames(@"Software\Fabrikam Instruments\OPC Export\CVMInterface\Adapters");
                if (networkAdapterIds.Length > 0)
                {
                    cvmEndPointSettingsList = new List<CVMEndPointSettings>();
                    foreach (string networkAdapterId in networkAdapterIds)
                    {
                        List<string[]> keyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\CVMInterface\Adapters\" + networkAdapterId);
                        // Stored adapters are matched to live ones by AdapterId only; name and IP
                        // address play no part in the match.
                        CVMEndPointSettings cvmEndPointSetting = defaultCVMEndPointSettingsList.Find(x => x.AdapterId == networkAdapterId);
                        if (cvmEndPointSetting != null)
                        {
                            // For a present adapter only Port and Used come from the registry. The
                            // live name, IP address and status are kept on the default entry.
                            cvmEndPointSetting.Port = Convert.ToInt32(keyValues.Find(x => x[0] == "Port")[1]);
                            cvmEndPointSetting.IsUsed = Convert.ToBoolean(keyValues.Find(x => x[0] == "Used")[1]);
                            cvmEndPointSettingsList.Add(cvmEndPointSetting);
                        }
                        else
                        {
                            // Without consolidation a stored adapter that is not present now is
                            // dropped entirely. With it, the entry is rebuilt from the stored
                            // name, IP address, port and usage and marked "NOT AVAILABLE".
                            if (consolidateAdapters)
                            {
                                cvmEndPointSettingsList.Add(new CVMEndPointSettings
                                {
                                    AdapterId = networkAdapterId,
                                    InterfaceName = keyValues.Find(x => x[0] == "Name")[1],
                                    IPAddress = IPAddress.Parse(keyValues.Find(x => x[0] == "IPAddress")[1]),
                                    Port = Convert.ToInt32(keyValues.Find(x => x[0] == "Port")[1]),
                                    IsUsed = Convert.ToBoolean(keyValues.Find(x => x[0] == "Used")[1]),
                                    Status = "NOT AVAILABLE"
                                });
                            }
                        }
                    }
                    // Example: stored A and B, live A and C. With consolidation the result is A
                    // (live, stored port and usage), B ("NOT AVAILABLE") and C ("NEW"). Without it
                    // the result is only A.
                    if (consolidateAdapters)
                    {
                        // consolidate new adapters
                        foreach (CVMEndPointSettings endPointSetting in defaultCVMEndPointSettingsList)
                        {
                            CVMEndPointSettings cvmEndPointSetting = cvmEndPointSettingsList.Find(x => x.AdapterId == endPointSetting.AdapterId);
                            if (cvmEndPointSetting == null)
                            {
                                // The default entry is added itself rather than a copy; the
                                // default list is local to this call, so nothing else shares it.
                                endPointSetting.Status = "NEW";
                                cvmEndPointSettingsList.Add(endPointSetting);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return cvmEndPointSettingsList;
        }
        /// <summary>
        /// Rebuilds the CVM list against the live adapters without reading the registry. On an
        /// exception the list built so far is returned.
        /// </summary>
        private List<CVMEndPointSettings> RefreshCVMEndPointSettings(List<CVMEndPointSettings> currentCVMEndPointSettings)
        {
            List<CVMEndPointSettings> newCVMEndPointSettingsList = new List<CVMEndPointSettings>();
            try
            {
                List<CVMEndPointSettings> defaultCVMEndPointSettingsList = initDefaultCVMEndPointSettings();
                // A null current list returns an empty list, and live adapters are not added in
                // that case.
                if (currentCVMEndPointSettings != null)
                {
                    // set current adapter parameters
                    foreach (CVMEndPointSettings endPointSetting in currentCVMEndPointSettings)
                    {
                        // Entries are matched to live adapters by AdapterId, the same rule
                        // restoreCVMEndPointSettings uses.
                        CVMEndPointSettings cvmEndPointSetting = defaultCVMEndPointSettingsList.Find(x => x.AdapterId == endPointSetting.AdapterId);
                        if (cvmEndPointSetting != null)
                        {
                            cvmEndPointSetting.Port = endPointSetting.Port;
                            cvmEndPointSetting.IsUsed = endPointSetting.IsUsed;
                            // Status is copied from the current entry as well, so a live adapter
                            // keeps whatever status the current list gave it, including "NEW".
                            cvmEndPointSetting.Status = endPointSetting.Status;
                            newCVMEndPointSettingsList.Add(cvmEndPointSetting);
                        }
                        else
                        {
                            // A "NEW" entry that is no longer present was never stored, so it is
                            // dropped. Any other missing adapter is kept as "NOT AVAILABLE" so the
                            // user still sees it until the next store removes it.
                            if (endPointSetting.Status != "NEW")
                            {
                                // A copy is made so the caller's list entries are not changed by
                                // the status update.
                                CVMEndPointSettings newEndPointSetting = new CVMEndPointSettings(endPointSetting);
                                newEndPointSetting.Status = "NOT AVAILABLE";
                                newCVMEndPointSettingsList.Add(newEndPointSetting);
                            }
                        }
                    }
                    // consolidate new adapters
                    foreach (CVMEndPointSettings endPointSetting in defaultCVMEndPointSettingsList)
                    {
                        // Live adapters not matched above are added as copies marked "NEW".
                        // Example: current A and B(NEW), live A and C gives A, then C(NEW); B is
                        // dropped.
                        CVMEndPointSettings cvmEndPointSetting = newCVMEndPointSettingsList.Find(x => x.AdapterId == endPointSetting.AdapterId);
                        if (cvmEndPointSetting == null)
                        {
                            CVMEndPointSettings newEndPointSetting = new CVMEndPointSettings(endPointSetting);
                            newEndPointSetting.Status = "NEW";
                            newCVMEndPointSettingsList.Add(newEndPointSetting);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return newCVMEndPointSettingsList;
        }
        // UA endpoint settings
        private List<UAEndPointSettings> initUAEndPointSettings()
        {
            // Same construction as initCVMEndPointSettings, with the default UA port and every
            // security and encoding flag off.
            List<UAEndPointSettings> uaEndPointSettingsList = new List<UAEndPointSettings>();
            foreach (TCPAdapterProperties adapterProperties in TCPHelper.GetAdapterProperties())
            {
                uaEndPointSettingsList.Add(new UAEndPointSettings
                {
                    AdapterId = adapterProperties.Id,
                    InterfaceName = adapterProperties.Name,
                    IPAddress = adapterProperties.IPAddress,
                    Port = OPCSERVER_DEFINITIONS.DEFAULT_UAINTERFACE_PORT,
                    EnableNoSecurity = false,
                    EnableSignOnly = false,
                    EnableSignAndEncrypt = false,
                    EnableXmlEncoding = false,
                    IsUsed = false,
                    Status = adapterProperties.Status.ToString()
                });
            }
            return uaEndPointSettingsList;
        }

        /// <summary>
        /// Enables no-security, sign-only and sign-and-encrypt endpoints on every live adapter. XML
        /// encoding stays off, and each adapter is marked used.
        /// </summary>
        private List<UAEndPointSettings> initDefaultUAEndPointSettings()
        {
            List<UAEndPointSettings> uaEndPointSettingsList = initUAEndPointSettings();
            foreach (UAEndPointSettings uaEndPointSetting in uaEndPointSettingsList)
            {
                uaEndPointSetting.EnableNoSecurity = true;
                uaEndPointSetting.EnableSignOnly = true;
                uaEndPointSetting.EnableSignAndEncrypt = true;
                uaEndPointSetting.EnableXmlEncoding = false;
                uaEndPointSetting.IsUsed = true;
            }

            return uaEndPointSettingsList;
        }

        /// <summary>
        /// Same delete-then-rewrite rule as storeCVMEndPointSettings, in a separate UAInterface
        /// subtree. The four flags go in as bools and so are stored as "True"/"False" strings.
        /// </summary>
        private void storeUAEndPointSettings(List<UAEndPointSettings> endPointSettings)
        {
            if (endPointSettings != null)
            {
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\UAInterface\Adapters");
                foreach (UAEndPointSettings endPointSetting in endPointSettings)
                {
                    if (endPointSetting.Status != "NOT AVAILABLE")
                    {
                        RegistryKey regKey;
                        regKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\UAInterface\Adapters\" + endPointSetting.AdapterId);
                        regKey.SetValue("Name", endPointSetting.InterfaceName);
                        regKey.SetValue("IPAddress", endPointSetting.IPAddress);
                        regKey.SetValue("Port", endPointSetting.Port);
                        regKey.SetValue("EnableNoSecurity", endPointSetting.EnableNoSecurity);
                        regKey.SetValue("EnableSignOnly", endPointSetting.EnableSignOnly);
                        regKey.SetValue("EnableSignAndEncrypt", endPointSetting.EnableSignAndEncrypt);
                        regKey.SetValue("EnableXmlEncoding", endPointSetting.EnableXmlEncoding);
                        regKey.SetValue("Used", endPointSetting.IsUsed);
                        regKey.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Same merge as restoreCVMEndPointSettings, with the four security and encoding flags read
        /// as well.
        /// </summary>
        private List<UAEndPointSettings> restoreUAEndPointSettings(bool consolidateAdapters)
        {
            List<UAEndPointSettings> uaEndPointSettingsList = null;
            try
            {
                List<UAEndPointSettings> defaultUAEndPointSettings = initDefaultUAEndPointSettings();
                string[] networkAdapterIds = readSubKeyNames(@"Software\Fabrikam Instruments\OPC Export\UAInterface\Adapters");
                if (networkAdapterIds.Length > 0)
                {
                    uaEndPointSettingsList = new List<UAEndPointSettings>();
                    foreach (string networkAdapterId in networkAdapterIds)
                    {
                        List<string[]> keyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\UAInterface\Adapters\" + networkAdapterId);
                        UAEndPointSettings uaEndPointSetting = defaultUAEndPointSettings.Find(x => x.AdapterId == networkAdapterId);
                        if (uaEndPointSetting != null)
                        {
                            // For a present adapter, Port, Used and the security and encoding
                            // flags are read; the live name, IP address and status are kept.
                            uaEndPointSetting.Port = Convert.ToInt32(keyValues.Find(x => x[0] == "Port")[1]);
                            uaEndPointSetting.EnableNoSecurity = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableNoSecurity")[1]);
                            uaEndPointSetting.EnableSignOnly = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableSignOnly")[1]);
                            uaEndPointSetting.EnableSignAndEncrypt = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableSignAndEncrypt")[1]);
                            uaEndPointSetting.EnableXmlEncoding = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableXmlEncoding")[1]);
                            uaEndPointSetting.IsUsed = Convert.ToBoolean(keyValues.Find(x => x[0] == "Used")[1]);
                            uaEndPointSettingsList.Add(uaEndPointSetting);
                        }
                        else
                        {
                            if (consolidateAdapters)
                            {
                                // IPAddress.Parse throws on text that is not an address. The catch
                                // then returns the list built so far, without the remaining
                                // adapters.
                                uaEndPointSettingsList.Add(new UAEndPointSettings
                                {
                                    AdapterId = networkAdapterId,
                                    InterfaceName = keyValues.Find(x => x[0] == "Name")[1],
                                    IPAddress = IPAddress.Parse(keyValues.Find(x => x[0] == "IPAddress")[1]),
                                    Port = Convert.ToInt32(keyValues.Find(x => x[0] == "Port")[1]),
                                    EnableNoSecurity = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableNoSecurity")[1]),
                                    EnableSignOnly = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableSignOnly")[1]),
                                    EnableSignAndEncrypt = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableSignAndEncrypt")[1]),
                                    EnableXmlEncoding = Convert.ToBoolean(keyValues.Find(x => x[0] == "EnableXmlEncoding")[1]),
                                    IsUsed = Convert.ToBoolean(keyValues.Find(x => x[0] == "Used")[1]),
                                    Status = "NOT AVAILABLE"
                                });
                            }
                        }
                    }
                    if (consolidateAdapters)
                    {
                        // consolidate new adapters
                        foreach (UAEndPointSettings endPointSetting in defaultUAEndPointSettings)
                        {
                            UAEndPointSettings uaEndPointSetting = uaEndPointSettingsList.Find(x => x.AdapterId == endPointSetting.AdapterId);
                            if (uaEndPointSetting == null)
                            {
                                // As in the CVM merge, the default entry itself is added, marked
                                // "NEW".
                                endPointSetting.Status = "NEW";
                                uaEndPointSettingsList.Add(endPointSetting);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return uaEndPointSettingsList;
        }

        /// <summary>
        /// Same merge rules as RefreshCVMEndPointSettings. For a matched adapter, Port, IsUsed,
        /// Status and the security and encoding flags are taken from the current list.
        /// </summary>
        private List<UAEndPointSettings> RefreshUAEndPointSettings(List<UAEndPointSettings> currentUAEndPointSettings)
        {
            List<UAEndPointSettings> newUAEndPointSettingsList = new List<UAEndPointSettings>();
            try
            {
                List<UAEndPointSettings> defaultUAEndPointSettingsList = initDefaultUAEndPointSettings();
                // With a null current list the result is an empty list, the same as in the CVM
                // refresh.
                if (currentUAEndPointSettings != null)
                {
                    // set current adapter parameters
                    foreach (UAEndPointSettings endPointSetting in currentUAEndPointSettings)
                    {
                        UAEndPointSettings uaEndPointSetting = defaultUAEndPointSettingsList.Find(x => x.AdapterId == endPointSetting.AdapterId);
                        if (uaEndPointSetting != null)
                        {
                            uaEndPointSetting.Port = endPointSetting.Port;
                            uaEndPointSetting.EnableNoSecurity = endPointSetting.EnableNoSecurity;
                            uaEndPointSetting.EnableSignOnly = endPointSetting.EnableSignOnly;
                            uaEndPointSetting.EnableSignAndEncrypt = endPointSetting.EnableSignAndEncrypt;
                            uaEndPointSetting.EnableXmlEncoding = endPointSetting.EnableXmlEncoding;
                            uaEndPointSetting.IsUsed = endPointSetting.IsUsed;
                            uaEndPointSetting.Status = endPointSetting.Status;
                            newUAEndPointSettingsList.Add(uaEndPointSetting);
                        }
                        else
                        {
                            if (endPointSetting.Status != "NEW")
                            {
                                UAEndPointSettings newEndPointSetting = new UAEndPointSettings(endPointSetting);
                                newEndPointSetting.Status = "NOT AVAILABLE";
                                newUAEndPointSettingsList.Add(newEndPointSetting);
                            }
                        }
                    }
                    // consolidate new adapters
                    foreach (UAEndPointSettings endPointSetting in defaultUAEndPointSettingsList)
                    {
                        UAEndPointSettings uaEndPointSetting = newUAEndPointSettingsList.Find(x => x.AdapterId == endPointSetting.AdapterId);
                        if (uaEndPointSetting == null)
                        {
                            // Copies are added so the default entries built for this call are
                            // never shared with the returned list.
                            UAEndPointSettings newEndPointSetting = new UAEndPointSettings(endPointSetting);
                            newEndPointSetting.Status = "NEW";
                            newUAEndPointSettingsList.Add(newEndPointSetting);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return newUAEndPointSettingsList;
        }

        // UA Security Profile
        private ListOfSecurityProfiles initDefaultUASecurityProfilesSettings()
        {
            // Default profile list: the None, Basic256 and Basic256Sha256 OPC UA security
            // policies, all three enabled.
            ListOfSecurityProfiles securityProfiles = new ListOfSecurityProfiles();
            securityProfiles.Add(new SecurityProfile { ProfileUri = "http://opcfoundation.org/UA/SecurityPolicy#None", Enabled = true });
            securityProfiles.Add(new SecurityProfile { ProfileUri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256", Enabled = true });
            securityProfiles.Add(new SecurityProfile { ProfileUri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256", Enabled = true });
            return securityProfiles;
        }

        /// <summary>
        /// Rewrites the profiles key with one value per profile, named by the profile URI and
        /// holding its Enabled flag. Two profiles with the same URI share one value, and the later
        /// flag wins.
        /// </summary>
        private void storeUASecurityProfilesSettings(ListOfSecurityProfiles securityProfiles)
        {
            if(securityProfiles != null)
            {
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\UASecurityProfiles");
                RegistryKey regKey;
                regKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\UASecurityProfiles");
                foreach(SecurityProfile securityProfile in securityProfiles)
                {
                    // The URI is the registry value name, so its '#' and '/' characters are kept
                    // as they are; the value itself holds only the bool as text.
                    regKey.SetValue(securityProfile.ProfileUri, securityProfile.Enabled);
                }
                regKey.Close();
            }
        }

        /// <summary>
        /// Every value in the profiles key becomes one profile, in the order the registry
        /// enumerates them. An empty or missing key returns null, which makes
        /// restoreConfigurationSettings fail as a whole.
        /// </summary>
        private ListOfSecurityProfiles restoreUASecurityProfilesSettings()
        {
            ListOfSecurityProfiles restoredSecurityProfiles = null;
            try
            {
                List<string[]> keyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\UASecurityProfiles");
                if(keyValues.Count > 0)
                {
                    restoredSecurityProfiles = new ListOfSecurityProfiles();
                    foreach(string[] keyValue in keyValues)
                    {
                        // A value that is not "True" or "False" makes Convert.ToBoolean throw. The
                        // catch then returns the profiles restored so far.
                        restoredSecurityProfiles.Add(new SecurityProfile { ProfileUri = keyValue[0], Enabled = Convert.ToBoolean(keyValue[1]) });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return restoredSecurityProfiles;
        }

        // UA certificate store settings
        private UACertificateStoreSettings initDefaultUACertificateStoreSettings(string certificateFolder)
        {
            // All four stores share this StoreType and WindowsStorePath and differ only in
            // OpenSSLStorePath.
            return new UACertificateStoreSettings
            {
                StoreType = "Directory",
                OpenSSLStorePath = certificateFolder,
                WindowsStorePath = @"LocalMachine\UA Applications"
            };
        }

        /// <summary>
        /// Replaces the given key with the three store values; does nothing for null. keyName is
        /// the full path under HKLM.
        /// </summary>
        private void storeUACertificateStoreSettings(string keyName, UACertificateStoreSettings certificateStoreSettings)
        {
            if (certificateStoreSettings != null)
            {
                // Deleting first clears any extra values from an earlier store under the same key.
                tryDeleteKey(keyName);
                RegistryKey regKey;
                regKey = Registry.LocalMachine.CreateSubKey(keyName);
                regKey.SetValue("StoreType", certificateStoreSettings.StoreType);
                regKey.SetValue("OpenSSLStorePath", certificateStoreSettings.OpenSSLStorePath);
                regKey.SetValue("WindowsStorePath", certificateStoreSettings.WindowsStorePath);
                regKey.Close();
            }
        }

        /// <summary>
        /// Returns null only when the key has no values. If a required value is missing, the
        /// exception leaves a partly filled, non-null object, which storeConfigurationSettings
        /// treats as existing settings and does not overwrite.
        /// </summary>
        private UACertificateStoreSettings restoreUACertificateStoreSettings(string keyName)
        {
            UACertificateStoreSettings certificateStoreSettings = null;
            try
            {
                List<string[]> keyValues = readSubKeyValues(keyName);
                if (keyValues.Count > 0)
                {
                    certificateStoreSettings = new UACertificateStoreSettings();
                    certificateStoreSettings.StoreType = keyValues.Find(x => x[0] == "StoreType")[1];
                    certificateStoreSettings.OpenSSLStorePath = keyValues.Find(x => x[0] == "OpenSSLStorePath")[1];
                    certificateStoreSettings.WindowsStorePath = keyValues.Find(x => x[0] == "WindowsStorePath")[1];
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return certificateStoreSettings;
        }

        // UA trace settings
        private TraceSettings initDefaultUATraceSettings(string traceFolder)
        {
            // Defaults: master trace on, level None, no fast trace. The log file is
            // OPCServerUA.log in the given folder.
            TraceSettings traceSettings = new TraceSettings();
            traceSettings.MasterTraceEnabled = true;
            traceSettings.DefaultTraceLevel = TraceLevel.None;
            traceSettings.FastTrace = false;
            traceSettings.TraceFile = traceFolder + @"\OPCServerUA.log";
            // Two module entries, both enabled at level None. Their module names become subkey
            // names under the trace key when stored.
            traceSettings.ModuleSettings = new ModuleTraceSettings[2]
            {
                new ModuleTraceSettings
                {
                    ModuleName = "NormeTra.Stack",
                    TraceEnabled = true,
                    TraceLevel = TraceLevel.None
                },
                new ModuleTraceSettings
                {
                    ModuleName = "NormeTra.Server",
                    TraceEnabled = true,
                    TraceLevel = TraceLevel.None
                }
            };
            return traceSettings;
        }

        /// <summary>
        /// Writes master values on the trace key and one subkey per module. Does nothing for null
        /// settings.
        /// </summary>
        private void storeUATraceSettings(TraceSettings traceSettings)
        {
            if (traceSettings != null)
            {
                // Deleting the whole tree also removes module subkeys that the new settings no
                // longer contain.
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\UATraceSettings");
                RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\UATraceSettings");
                regKey.SetValue("MasterTraceEnabled", traceSettings.MasterTraceEnabled);
                // The default level is stored under the name MasterTraceLevel, and
                // restoreUATraceSettings reads it back from that name. As an enum it is stored as
                // its name text.
                regKey.SetValue("MasterTraceLevel", traceSettings.DefaultTraceLevel);
                regKey.SetValue("TraceFile", traceSettings.TraceFile);
                regKey.SetValue("FastTrace", traceSettings.FastTrace);
                foreach (ModuleTraceSettings moduleTraceSettings in traceSettings.ModuleSettings)
                {
                    // Module subkeys sit under the master trace key, which is why
                    // restoreUATraceSettings lists that key's subkeys to find the modules.
                    RegistryKey moduleKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\UATraceSettings\" + moduleTraceSettings.ModuleName);
                    moduleKey.SetValue("ModuleTraceEnabled", moduleTraceSettings.TraceEnabled);
                    moduleKey.SetValue("ModuleTraceLevel", moduleTraceSettings.TraceLevel);
                    moduleKey.Close();
                }
                regKey.Close(); // close master settings key
            }
        }

        /// <summary>
        /// Rebuilds trace settings from the master key and its module subkeys. Returns null only
        /// when the master key has no values; later failures return the partly filled object.
        /// </summary>
        private TraceSettings restoreUATraceSettings()
        {
            TraceSettings traceSettings = null;
            try
            {
                List<string[]> keyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\UATraceSettings");
                if (keyValues.Count > 0)
                {
                    traceSettings = new TraceSettings();
                    traceSettings.MasterTraceEnabled = Convert.ToBoolean(keyValues.Find(x => x[0] == "MasterTraceEnabled")[1]);
                    // Enum.Parse turns the stored enum name back into a value. Text that is not a
                    // member name throws, and the catch returns the settings filled so far.
                    traceSettings.DefaultTraceLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), keyValues.Find(x => x[0] == "MasterTraceLevel")[1]);
                    traceSettings.TraceFile = keyValues.Find(x => x[0] == "TraceFile")[1];
                    traceSettings.FastTrace = Convert.ToBoolean(keyValues.Find(x => x[0] == "FastTrace")[1]);
                    // The module array is sized to the number of subkeys, so a master key without
                    // subkeys gives an empty ModuleSettings array rather than null.
                    string[] moduleNames = readSubKeyNames(@"Software\Fabrikam Instruments\OPC Export\UATraceSettings");
                    traceSettings.ModuleSettings = new ModuleTraceSettings[moduleNames.Length];
                    for (var i = 0; i < moduleNames.Length; i++)
                    {
                        List<string[]> moduleKeyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\UATraceSettings\" + moduleNames[i]);
                        traceSettings.ModuleSettings[i] = new ModuleTraceSettings
                        {
                            ModuleName = moduleNames[i],
                            TraceEnabled = Convert.ToBoolean(moduleKeyValues.Find(x => x[0] == "ModuleTraceEnabled")[1]),
                            TraceLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), moduleKeyValues.Find(x => x[0] == "ModuleTraceLevel")[1])
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return traceSettings;
        }

        // OPC Server control settings
        private OPCServerControlSettings initDefaultOPCServerControlSettings()
        {
            // The control endpoint defaults to a net.tcp binding on localhost at port 50015.
            return new OPCServerControlSettings
            {
                BindingUrl = "net.tcp://localhost:50015"
            };
        }

        /// <summary>
        /// Replaces the control key with the binding URL; does nothing for null.
        /// </summary>
        private void storeOPCServerControlSettings(OPCServerControlSettings opcServerControlSettings)
        {
            if (opcServerControlSettings != null)
            {
                tryDeleteKey(@"Software\Fabrikam Instruments\OPC Export\OPCServerControlSettings");
                RegistryKey regKey;
                regKey = Registry.LocalMachine.CreateSubKey(@"Software\Fabrikam Instruments\OPC Export\OPCServerControlSettings");
                regKey.SetValue("BindingUrl", opcServerControlSettings.BindingUrl);
                regKey.Close();
            }
        }

        /// <summary>
        /// Public so callers can read the control URL on its own. Returns null when the key has no
        /// values, and storeConfigurationSettings uses that to decide whether to write the default.
        /// </summary>
        public OPCServerControlSettings restoreOPCServerControlSettings()
        {
            OPCServerControlSettings opcServerControlSettings = null;
            try
            {
                List<string[]> keyValues = readSubKeyValues(@"Software\Fabrikam Instruments\OPC Export\OPCServerControlSettings");
                if (keyValues.Count > 0)
                {
                    opcServerControlSettings = new OPCServerControlSettings();
                    opcServerControlSettings.BindingUrl = keyValues.Find(x => x[0] == "BindingUrl")[1];
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return opcServerControlSettings;
        }

        /// <summary>
        /// Returns the subkey names of an HKLM key, or an empty array when the key is missing or
        /// unreadable.
        /// </summary>
        private string[] readSubKeyNames(string keyName)
        {
            string[] subKeyNames = new string[] { };
            try
            {
                RegistryKey regKey;
                regKey = Registry.LocalMachine.OpenSubKey(keyName);
                // OpenSubKey returns null for a missing key, so this call throws
                // NullReferenceException. The catch below turns that into the empty array.
                subKeyNames = regKey.GetSubKeyNames();
                regKey.Close();
            }
            catch (Exception ex)
            {
                // Logged at Debug rather than Error, because a missing key is the normal case for
                // a first run.
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception: " +
                       ex.GetType() + " from " +
                       ex.Source + ": " +
                       ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return subKeyNames;
        }

        /// <summary>
        /// Returns [name, value-as-text] pairs for every value of an HKLM key. A missing key gives
        /// an empty list with no error logged.
        /// </summary>
        private List<string[]> readSubKeyValues(string keyName)
        {
            List<string[]> keyValues = new List<string[]>();
            try
            {
                RegistryKey regKey;
                regKey = Registry.LocalMachine.OpenSubKey(keyName);
                if (regKey != null)
                {
                    foreach (string valueName in regKey.GetValueNames())
                    {
                        // Every value is turned into text with ToString: a DWORD becomes decimal
                        // text and a stored string comes back unchanged. This is why all the
                        // restore methods parse numbers, bools and enums from strings.
                        string value = regKey.GetValue(valueName).ToString();
                        keyValues.Add(new string[] { valueName, value });
                    }
                    regKey.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " +
                    ex.GetType() + " from " +
                    ex.Source + ": " +
                    ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return keyValues;
        }

        /// <summary>
        /// Deletes a key and all its subkeys under HKLM. A missing key or any other failure is
        /// swallowed, so callers can delete before rewriting without checking first.
        /// </summary>
        private void tryDeleteKey(string keyName)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
            catch (Exception)
            {
            }
        }
    }
}
