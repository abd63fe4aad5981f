using System;
using System.Diagnostics;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.OPCServerGUI;
using Xunit;
using SETTINGS_GROUP = NorsaVex.OPCServer.OPCServerConfiguration.OPCServerConfigurationManager.SETTINGS_GROUP;

namespace NorsaVex.OPCServer.Tests
{
    /// <summary>
    /// The settings groups as the configurator (OPCServerGUI) and the tray program (OPCServerControl) store and restore them, and the
    /// about text their windows and the server program show.
    /// </summary>
    public class GuiSettingsTests : IDisposable
    {
        private readonly OPCServerConfigurationManager manager;

        public GuiSettingsTests()
        {
            manager = new OPCServerConfigurationManager();
            manager.deleteAllConfigurationSettings();
        }

        public void Dispose()
        {
            manager.deleteAllConfigurationSettings();
        }

        [Fact]
        public void ConfiguratorFirstStartWritesOnlyThePersistedGroup()
        {
            // The configurator's start: persisted settings missing, defaults written to that group.
            Assert.Null(manager.restoreConfigurationSettings(SETTINGS_GROUP.PERSISTED_SETTINGS, false));
            Assert.True(manager.storeConfigurationSettings(manager.initDefaultConfigurationSettings(true), SETTINGS_GROUP.PERSISTED_SETTINGS));

            OPCServerSettings persisted = manager.restoreConfigurationSettings(SETTINGS_GROUP.PERSISTED_SETTINGS, false);
            Assert.NotNull(persisted.OPCServerControlSettings);
            Assert.NotNull(persisted.UAApplicationCertificateStore);
            Assert.Null(persisted.CVMEndPointSettings);
            // The current (edited) group is left untouched, so the window still has nothing stored to load.
            Assert.Null(manager.restoreConfigurationSettings(SETTINGS_GROUP.CURRENT_SETTINGS, true));
        }

        [Fact]
        public void SavedEditsReachTheTrayProgramWithThePersistedGroupKept()
        {
            // /storeDefaultConfigurationSettings, then the window loads, edits and saves the current group.
            Assert.True(manager.storeConfigurationSettings(manager.initDefaultConfigurationSettings(true), SETTINGS_GROUP.CURRENT_AND_PERSISTED_SETTINGS));
            OPCServerSettings current = manager.restoreConfigurationSettings(SETTINGS_GROUP.CURRENT_SETTINGS, true);
            Assert.Null(current.OPCServerControlSettings);
            CVMEndPointSettings edited = current.CVMEndPointSettings[0];
            Assert.True(edited.IsUsed);
            edited.IsUsed = false;
            Assert.True(manager.storeConfigurationSettings(current, SETTINGS_GROUP.CURRENT_SETTINGS));

            // The tray program reads SETTINGS_GROUP.ALL.
            OPCServerSettings all = manager.restoreConfigurationSettings(SETTINGS_GROUP.ALL, true);
            Assert.False(all.CVMEndPointSettings.Find(x => x.AdapterId == edited.AdapterId).IsUsed);
            Assert.Equal("net.tcp://localhost:50015", all.OPCServerControlSettings.BindingUrl);
        }

        [Fact]
        public void AboutInfoDescribesAProgramFile()
        {
            // Plain class of the WPF library, as the WinForms server program and the windows call it.
            string file = typeof(AboutInfo).Assembly.Location;
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(file);

            string[] lines = AboutInfo.GetAboutInfo(file).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            Assert.Equal("NorsaVex.OPCServer.OPCServerGUI", lines[0]);
#if DEBUG
            Assert.Equal("Version " + fvi.ProductVersion + " (DEBUG)", lines[1]);
#else
            Assert.Equal("Version " + fvi.ProductVersion, lines[1]);
#endif
            Assert.Contains("Machine " + Environment.MachineName, lines);
        }
    }
}
