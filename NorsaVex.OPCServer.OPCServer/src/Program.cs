/*
 * Entry point of the OPC server process. Main allows one running instance machine-wide through a
 * named mutex derived from the assembly GUID, sets up logging and the flight recorder, restores
 * settings, and builds the OPCServer and the tray communication server. Command-line switches then
 * choose between installing or uninstalling the service, running interactively with a Windows
 * Forms window, or running as a service. With /showLiveMessages, each entry appended to the
 * recorder goes through OnAppendedToLog to the tray server for broadcast.
 */
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.OPCServerGUI;
using NorsaVex.OPCServer.OPCUtils;
using static NorsaVex.OPCServer.UAInterface.Logger;
using log4net.Core;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;

namespace NorsaVex.OPCServer.OPCServer
{
    public static class Program
    {
        /// <summary>
        /// Shared with the tray service, which reads its state; null until settings are restored.
        /// </summary>
        public static OPCServer OpcServer = null;
        /// <summary>
        /// Created by initLoggers; the tray service reads its LogEvents.
        /// </summary>
        public static OPCUtils.FlightRecorder recorder = null;
        /// <summary>
        /// OnAppendedToLog uses a null-conditional call, so log entries appended before this is
        /// assigned are skipped.
        /// </summary>
        private static OPCServerTrayCommServer trayCommServer = null;
        private static OPCServerConfigurationManager opcServerConfigurationManager = new OPCServerConfigurationManager();
        private const int TRAYCOMM_CLIENT_CONNECT_TIME = 5000;

        /// <summary>
        /// Windows Forms and MessageBox need the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]


        static void Main(string[] args)
        {
            // The assembly's GuidAttribute value names the mutex, so every copy of the same build
            // uses the same name.
            string guid = (((GuidAttribute)(Assembly.GetExecutingAssembly()
                        .GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)))).Value;
            // The Global\ prefix makes the mutex visible across user sessions, so a service and an
            // interactive copy also exclude each other.
            using (Mutex mutex = new Mutex(true, @"Global\" + guid))
            {
                bool install = args.Contains("/install");
                bool uninstall = args.Contains("/uninstall");
                bool runAsApp = args.Contains("/runAsApp");
                bool externalAppServices = args.Contains("/extAS");
                bool developerMode = args.Contains("/developerMode");
                bool noWait = args.Contains("/noWait");
                bool showLiveMessages = args.Contains("/showLiveMessages");
                // With a zero timeout this returns false at once when another process owns the
                // mutex; if this process already owns it, the reentrant wait succeeds.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    try
                    {
                        GC.Collect();
                        // Runs before the first Log call and before settings are read, since it
                        // also creates the recorder.
                        initLoggers(showLiveMessages);
                        foreach (string info in AboutInfo.GetAboutInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location + @"\" + Assembly.GetEntryAssembly().GetName().Name)).Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                        {
                            Log.Info(info);
                        }
                        Log.Info($"protocol version: {"0.0.1"}");
                        Log.Info($"start execution, command line {String.Join(" ", Environment.GetCommandLineArgs())}");
                        // May return null; the dump runs first, and the null check follows.
                        OPCServerSettings settings = opcServerConfigurationManager.restoreAllSettings();
                        opcServerConfigurationManager.dumpAllSettings(settings);
                        if (settings != null)
                        {
                            trayCommServer = new OPCServerTrayCommServer(settings.OPCServerControlSettings.BindingUrl);
                            OpcServer = new OPCServer(settings, externalAppServices, developerMode);
                            // Install and uninstall take precedence; only when neither is given
                            // does the kind of session pick the mode.
                            if (install)
                            {
                                OpcServer.installService();
                            }
                            else if (uninstall)
                            {
                                OpcServer.uninstallService();
                            }
                            else if (Environment.UserInteractive)
                            {
                                // In an interactive session the server runs only with /runAsApp;
                                // without it, a message is shown and Main ends.
                                if (runAsApp)
                                {
                                    Log.Info("running as Windows application");
                                    trayCommServer.start();
                                    OpcServer.start();
                                    Application.EnableVisualStyles();
                                    Application.SetCompatibleTextRenderingDefault(false);
                                    // Blocks until frmMain closes; the tray server is stopped
                                    // after that.
                                    Application.Run(new frmMain(OpcServer, developerMode));
                                    trayCommServer.stop();
                                    Log.Info("Windows application has been stopped");
                                }
                                else
                                {
                                    Log.Error("running as application not possible");
                                    MessageBox.Show("Compass 6000 OPC UA Server has to be started as a Windows service", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                            else
                            {
                                Log.Info("running as Windows service");
                                trayCommServer.start();
                                OpcServer.start();
                                OpcServer.stop();
                                trayCommServer.stop();
                                Log.Info("Windows service has been stopped");
                            }
                        }
                        else
                        {
                            Log.Info($"no settings to initialize OPC Server");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                    }
                    finally
                    {
                        // Removes the handler that initLoggers attached under the same flag.
                        if (showLiveMessages)
                            recorder.OnAppendedToLog -= OnAppendedToLog;
                    }
                }
                else
                {
                    Log.Error("another instance of the OPC Server is already running");
                    MessageBox.Show("Another instance of the OPC Server is already running", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            Log.Info("will exit");
        }

        /// <summary>
        /// Invoked for each recorder append when live messages are on; broadcastLoggingEvent may
        /// block this call for up to 500 ms while the previous event is being sent.
        /// </summary>
        static private void OnAppendedToLog(LoggingEvent loggingEvent)
        {
            trayCommServer?.broadcastLoggingEvent(loggingEvent);
        }

        /// <summary>
        /// Loads the log4net configuration and creates a recorder sized by
        /// BLACKBOX_NUM_QUEUED_LOGENTRIES; the tray broadcast path is attached only when
        /// showMessages is true.
        /// </summary>
        private static void initLoggers(bool showMessages)
        {
            OPCServerConfiguration.Logger.SetConfigFile("OPCServer.log.config");
            recorder = new OPCUtils.FlightRecorder(OPCSERVER_DEFINITIONS.BLACKBOX_NUM_QUEUED_LOGENTRIES);
            if(showMessages)
                recorder.OnAppendedToLog += OnAppendedToLog;
        }
    }
}
