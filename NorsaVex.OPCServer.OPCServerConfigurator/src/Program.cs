using System;
using System.Windows;
using NorsaVex.OPCServer.OPCServerGUI;

namespace NorsaVex.OPCServer.OPCServerConfigurator
{
    /// <summary>
    /// Standalone OPC server configurator. The window reads the command line itself
    /// (/deleteAllSettings, /storeDefaultConfigurationSettings, /storeDefaultInstallationSettings)
    /// and loads "OPC Server gray.ico" from this entry assembly.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The application exists before the window, whose constructor may call
            // Application.Current.Shutdown().
            new Application().Run(new OPCServerConfiguratorWindow());
        }
    }
}
