/*
 * Tests how OPCServerConfigurationManager stores and restores settings groups in the registry. The
 * constructor deletes all settings before each test. The groups are USER_SETTINGS and
 * NON_USER_SETTINGS, or both as ALL, and installation settings are stored by a call of their own.
 * The tests show that restoreAllSettings returns null until all of these are stored. They show
 * that a consolidating restore reconciles the stored CVM endpoints with the adapters found, and
 * that stored non-user settings stay as first written while user settings are rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.TCPLib;
using NormeTra.UaSchema;
using Xunit;

namespace NorsaVex.OPCServer.Tests
{
    /// <summary>
    /// The settings of OPCServerConfiguration in the registry (emulated in files by Mono, in the folder the test command gives in
    /// MONO_REGISTRY_PATH): each test starts from deleted settings.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the constructor's delete runs before every
        /// test.
        /// </summary>
        private readonly OPCServerConfigurationManager manager = new OPCServerConfigurationManager();

        public ConfigurationTests()
        {
            // Removes anything left by earlier tests or runs, so each test starts with nothing
            // stored.
            manager.deleteAllConfigurationSettings();
        }

        [Fact]
        public void DefaultsStoredAndRestoredComeBackTheSame()
        {
            OPCServerSettings defaults = manager.initDefaultConfigurationSettings(true);
            // A user's choice of endpoint security and encoding.
            defaults.UAEndPointSettings.ForEach(x => { x.EnableNoSecurity = false; x.EnableXmlEncoding = true; });
            // ALL writes both the user and the non-user group in one call.
            Assert.True(manager.storeConfigurationSettings(defaults, OPCServerConfigurationManager.SETTINGS_GROUP.ALL));
            // Installation settings are stored separately. restoreAllSettings also needs them.
            manager.storeInstallationSettings(manager.initDefaultInstallationSettings());

            OPCServerSettings restored = manager.restoreAllSettings();

            Assert.NotNull(restored);
            Assert.NotEmpty(restored.UAEndPointSettings);
            Assert.Equal(3, restored.UASecurityProfiles.Count);
            Assert.Equal(TraceLevel.None, restored.UATraceSettings.DefaultTraceLevel);
            Assert.Equal("net.tcp://localhost:50015", restored.OPCServerControlSettings.BindingUrl);
            // Equals covers endpoints, security profiles, certificate stores, trace and control settings.
            restored.InstallationSettings = null;
            Assert.True(defaults == restored);
            // The refreshed endpoint settings keep the choices made above: no-security is off and
            // XML encoding is on.
            Assert.All(manager.RefreshConfigurationSettings(restored).UAEndPointSettings, x => Assert.False(x.EnableNoSecurity || !x.EnableXmlEncoding));
        }

        [Fact]
        public void RestoreAllSettingsIsNullUntilEveryGroupIsStored()
        {
            OPCServerSettings defaults = manager.initDefaultConfigurationSettings(true);
            Assert.Null(manager.restoreAllSettings());

            manager.storeConfigurationSettings(defaults, OPCServerConfigurationManager.SETTINGS_GROUP.USER_SETTINGS);
            manager.storeInstallationSettings(manager.initDefaultInstallationSettings());
            // User settings and installation settings are stored, but the non-user group is not,
            // so the result is still null.
            Assert.Null(manager.restoreAllSettings());

            manager.storeConfigurationSettings(defaults, OPCServerConfigurationManager.SETTINGS_GROUP.NON_USER_SETTINGS);
            Assert.NotNull(manager.restoreAllSettings());
        }

        [Fact]
        public void ConsolidatedRestoreMarksVanishedAndNewAdapters()
        {
            OPCServerSettings settings = manager.initDefaultConfigurationSettings(false);
            CVMEndPointSettings unstored = settings.CVMEndPointSettings[0];
            settings.CVMEndPointSettings.Remove(unstored);
            settings.CVMEndPointSettings.Add(new CVMEndPointSettings
            {
                AdapterId = "{vanished-adapter}",
                InterfaceName = "vanished",
                IPAddress = IPAddress.Parse("192.0.2.7"),
                Port = 50071,
                IsUsed = true,
                Status = "Up"
            });
            manager.storeConfigurationSettings(settings, OPCServerConfigurationManager.SETTINGS_GROUP.USER_SETTINGS);

            // true asks for consolidation with the adapters present on this machine.
            List<CVMEndPointSettings> restored = manager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.USER_SETTINGS, true).CVMEndPointSettings;

            CVMEndPointSettings vanished = restored.Single(x => x.AdapterId == "{vanished-adapter}");
            // The vanished adapter keeps its stored port and address, and only its status is
            // marked.
            Assert.Equal("NOT AVAILABLE", vanished.Status);
            Assert.Equal(50071, vanished.Port);
            Assert.Equal(IPAddress.Parse("192.0.2.7"), vanished.IPAddress);
            Assert.Equal("NEW", restored.Single(x => x.AdapterId == unstored.AdapterId).Status);
            // the stored ones (the vanished among them) plus the new one.
            Assert.Equal(settings.CVMEndPointSettings.Count + 1, restored.Count);

            // without consolidation the vanished adapter is dropped and the new one not added.
            List<CVMEndPointSettings> plain = manager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.USER_SETTINGS, false).CVMEndPointSettings;
            // Example: with three local adapters, settings holds two real ones plus the vanished
            // one, three in all. The consolidated list has four, and the plain list has two.
            Assert.Equal(settings.CVMEndPointSettings.Count - 1, plain.Count);
            Assert.DoesNotContain(plain, x => x.AdapterId == "{vanished-adapter}" || x.AdapterId == unstored.AdapterId);
        }

        [Fact]
        public void InstallationSettingsAreStoredRestoredAndDeleted()
        {
            InstallationSettings defaults = manager.initDefaultInstallationSettings();
            // 4096 fits the ushort member, so it comes back unchanged.
            defaults.CertificateKeyLength = 4096;
            defaults.ConfigureFirewall = false;
            defaults.UsersGroup = "operators";
            manager.storeInstallationSettings(defaults);

            InstallationSettings restored = manager.restoreInstallationSettings();

            Assert.Equal((ushort)4096, restored.CertificateKeyLength);
            Assert.False(restored.ConfigureFirewall);
            // This member was not changed, so the default hash algorithm comes back.
            Assert.Equal("Sha256", restored.CertificateHashAlgorithm);
            Assert.Equal("operators", restored.UsersGroup);
            // null strings are stored as empty strings.
            Assert.Equal(string.Empty, restored.AdministratorsGroup);

            manager.storeConfigurationSettings(manager.initDefaultConfigurationSettings(true), OPCServerConfigurationManager.SETTINGS_GROUP.ALL);
            // Deletes the configuration groups and the installation settings alike, as the two
            // null results show.
            manager.deleteAllConfigurationSettings();

            Assert.Null(manager.restoreInstallationSettings());
            Assert.Null(manager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.ALL, false));
        }

        [Fact]
        public void StoredNonUserSettingsAreNotOverwritten()
        {
            OPCServerSettings settings = manager.initDefaultConfigurationSettings(true);
            manager.storeConfigurationSettings(settings, OPCServerConfigurationManager.SETTINGS_GROUP.ALL);

            // The binding URL and trace level are non-user settings. The profile's Enabled flag is
            // a user setting.
            settings.OPCServerControlSettings.BindingUrl = "net.tcp://localhost:50016";
            settings.UATraceSettings.DefaultTraceLevel = TraceLevel.Data;
            settings.UASecurityProfiles[0].Enabled = false;
            manager.storeConfigurationSettings(settings, OPCServerConfigurationManager.SETTINGS_GROUP.ALL);

            OPCServerSettings restored = manager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.ALL, false);
            // The second store under ALL left the non-user values as first written.
            Assert.Equal("net.tcp://localhost:50015", restored.OPCServerControlSettings.BindingUrl);
            Assert.Equal(TraceLevel.None, restored.UATraceSettings.DefaultTraceLevel);
            // user settings are rewritten on every store.
            Assert.False(restored.UASecurityProfiles.Single(x => x.ProfileUri == settings.UASecurityProfiles[0].ProfileUri).Enabled);
        }
    }
}
