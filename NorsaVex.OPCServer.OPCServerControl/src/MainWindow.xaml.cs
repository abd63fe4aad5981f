/*
 * Runs a tray-only control application for a Windows-service OPC server: the main window stays
 * minimized and hidden while a notify icon offers a menu to start, stop or restart the service and
 * to open panel, configurator, messages and about windows. A watchdog regularly triggers a
 * connection check through a tray-communication client. The result picks a red, green or blue
 * icon, which is pushed to the tray and to every open window. Log history is pulled from the
 * server once per connection, and pushed messages are forwarded one by one. Closing the window
 * unsubscribes every handler and stops the watchdog and the client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.OPCServerGUI;
using NorsaVex.OPCServer.OPCUtils;
using NorsaVex.OPCServer.TrayCommunicationLib;

namespace NorsaVex.OPCServer.OPCServerControl
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Interval passed to the watchdog that drives OnBowWow; the unit is whatever Watchdog
        /// expects.
        /// </summary>
        private const int TRAYCOMM_SUPERVISION_TIME = 1000;
        /// <summary>
        /// Service name used both to check whether the service is installed and for every start,
        /// stop and restart request.
        /// </summary>
        private const string OPC_SERVER_SERVICE_NAME = "Compass6000OPCUAServerService";
        /// <summary>
        /// Shared log configuration file handed to the Logger of each referenced library in the
        /// constructor.
        /// </summary>
        private const string LOG_CONFIG_FILE = "OPCServerControl.log.config";

        /// <summary>
        /// Connection states derived in OnBowWow; setIcon maps each one to an icon colour.
        /// </summary>
        private enum OPCSERVERSTATE
        {
            NOT_CONNECTED = 0,
            CONNECTED = 1,
            WORKING = 2,
        }

        /// <summary>
        /// Tray icon that is the application's only visible entry point; disposed and set to null
        /// in OnClosed.
        /// </summary>
        private NotifyIcon notifyIcon;
        /// <summary>
        /// Keyed by "RedIcon", "GreenIcon" and "BlueIcon"; each entry holds a tray icon and a WPF
        /// image made from the same resource.
        /// </summary>
        private Dictionary<string, Icons> IconHandles;
        /// <summary>
        /// Created only when the "/showLiveMessages" argument is present, so it is null otherwise
        /// and every use checks for that.
        /// </summary>
        private LoggerWindow loggerWindow;
        private ToolStripMenuItem startOPCServerToolStripMenuItem;
        private ToolStripMenuItem stopOPCServerToolStripMenuItem;
        private ToolStripMenuItem restartOPCServerToolStripMenuItem;
        private TrayCommClient trayCommClient;
        /// <summary>
        /// Set after the logger window has been filled with the full log history for the current
        /// connection; cleared when the connection drops so the history is fetched again.
        /// </summary>
        private bool logWindowInitialized;
        /// <summary>
        /// Serializes setIcon, which can be called from the watchdog handler as well as during
        /// initialization.
        /// </summary>
        private readonly object notifyIconLock = new object();
        /// <summary>
        /// The child windows are created eagerly so they exist before any icon update or menu click
        /// reaches them.
        /// </summary>
        private PanelWindow panelWindow = new PanelWindow();
        private OPCServerConfiguratorWindow configuratorWindow = new OPCServerConfiguratorWindow(true);
        private AboutWindow aboutWindow = new AboutWindow();
        private Watchdog trayCommWatchDog = new Watchdog("TrayComWatcher", TRAYCOMM_SUPERVISION_TIME);
        private OPCServerConfigurationManager opcServerConfigurationManager = new OPCServerConfigurationManager();

        public MainWindow()
        {
            InitializeComponent();
            // Every library's Logger is pointed at the same config file so all of them log through
            // one configuration.
            Logger.SetConfigFile(LOG_CONFIG_FILE);
            NorsaVex.OPCServer.OPCServerConfiguration.Logger.SetConfigFile(LOG_CONFIG_FILE);
            NorsaVex.OPCServer.OPCServerGUI.Logger.SetConfigFile(LOG_CONFIG_FILE);
            // The main window is never meant to be seen; OnStateChanged and OnClosing keep it
            // minimized and out of the taskbar.
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
            panelWindow.OnUpdateRequested += OnPanelWindowUpdateRequested;

            // Settings supply the binding URL for the tray-communication client; without them no
            // client or watchdog is created.
            OPCServerSettings settings = opcServerConfigurationManager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.ALL, true);
            if (settings != null)
            {
                // The client's callbacks deliver single log events pushed by the server, which
                // OnLogMessageReceived forwards to the logger window.
                trayCommClient = new TrayCommClient(settings.OPCServerControlSettings.BindingUrl);
                trayCommClient.TrayServerCallbacks.OnLogMessageReceived += OnLogMessageReceived;
                trayCommWatchDog.OnBowWow += OnBowWow;
                // Supervision begins here, so OnBowWow can fire from now on; it relies on
                // trayCommClient being set just above.
                trayCommWatchDog.start();
                Logger.Log.Info("WCF supervision started");
            }
            else
            {
                // trayCommClient stays null on this path, which is why the handlers below test it
                // before use.
                Logger.Log.Error("no settings to start WCF");
                System.Windows.Application.Current.Shutdown();
            }

            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string aboutInfo = AboutInfo.GetAboutInfo(Path.GetDirectoryName(entryAssembly.Location + "\\" + entryAssembly.GetName().Name));
            // The about text is split on newlines so each line becomes its own log entry.
            foreach (string line in aboutInfo.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
            {
                Logger.Log.Info(line);
            }
            Logger.Log.Info(string.Format("start execution, command line {0}", string.Join(", ", Environment.GetCommandLineArgs())));
        }

        protected override void OnInitialized(EventArgs e)
        {
            try
            {
                // The match is exact and case-sensitive against each whole argument, so only
                // "/showLiveMessages" turns on the messages window.
                bool showLiveMessages = Environment.GetCommandLineArgs().Contains("/showLiveMessages");
                // ServiceHelper events are static, so they are removed again in OnClosed.
                ServiceHelper.OnStartingCompleted += OnStartingCompleted;
                ServiceHelper.OnStoppingCompleted += OnStoppingCompleted;

                IconHandles = new Dictionary<string, Icons>();
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource names must match the embedded icon resources exactly; a missing one
                // makes LoadIcon fail and the catch below logs it.
                IconHandles.Add("RedIcon", LoadIcon(assembly, "NorsaVex.OPCServer.OPCServerControl.OPC Server red.ico"));
                IconHandles.Add("GreenIcon", LoadIcon(assembly, "NorsaVex.OPCServer.OPCServerControl.OPC Server green.ico"));
                IconHandles.Add("BlueIcon", LoadIcon(assembly, "NorsaVex.OPCServer.OPCServerControl.OPC Server blue.ico"));

                ContextMenuStrip contextMenu = new ContextMenuStrip();
                startOPCServerToolStripMenuItem = CreateMenuItem("startOPCServerToolStripMenuItem", "Start OPC server", startOPCServerToolStripMenuItem_Click);
                // Start, stop and restart are enabled only when the service is installed; later
                // they are toggled by enableStartStopMenuItem.
                startOPCServerToolStripMenuItem.Enabled = ServiceHelper.IsInstalled(OPC_SERVER_SERVICE_NAME);
                stopOPCServerToolStripMenuItem = CreateMenuItem("stopOPCServerToolStripMenuItem", "Stop OPC server", stopOPCServerToolStripMenuItem_Click);
                stopOPCServerToolStripMenuItem.Enabled = ServiceHelper.IsInstalled(OPC_SERVER_SERVICE_NAME);
                restartOPCServerToolStripMenuItem = CreateMenuItem("restartOPCServerToolStripMenuItem", "Restart OPC server", restartOPCServerToolStripMenuItem_Click);
                restartOPCServerToolStripMenuItem.Enabled = ServiceHelper.IsInstalled(OPC_SERVER_SERVICE_NAME);
                ToolStripMenuItem openPanelMenuItem = CreateMenuItem("openPanelToolStripMenuItem", "Open panel", openPanelToolStripMenuItem_Click);
                ToolStripMenuItem openConfiguratorMenuItem = CreateMenuItem("openConfiguratorToolStripMenuItem", "Open configurator", openConfiguratorToolStripMenuItem_Click);
                ToolStripMenuItem openMessagesMenuItem = CreateMenuItem("openMessagesToolStripMenuItem", "Open messages", openMessagesToolStripMenuItem_Click);
                ToolStripMenuItem openAboutBoxMenuItem = CreateMenuItem("openAboutBoxToolStripMenuItem", "About", openAboutBoxToolStripMenuItem_Click);
                ToolStripMenuItem exitMenuItem = CreateMenuItem("exitToolStripMenuItem", "Exit", exitToolStripMenuItem_Click);

                // The "Open messages" entry is added only when the logger window exists, so its
                // click handler never sees a null loggerWindow.
                if (showLiveMessages)
                {
                    loggerWindow = new LoggerWindow();
                    loggerWindow.OnSystemInfoRequested += OnSystemInfoRequested;
                    loggerWindow.OnLogMessagesRequested += OnLogMessagesRequested;
                    contextMenu.Items.AddRange(new ToolStripItem[]
                    {
                        startOPCServerToolStripMenuItem, stopOPCServerToolStripMenuItem, restartOPCServerToolStripMenuItem,
                        openMessagesMenuItem, openPanelMenuItem, openConfiguratorMenuItem, openAboutBoxMenuItem, exitMenuItem
                    });
                }
                else
                {
                    contextMenu.Items.AddRange(new ToolStripItem[]
                    {
                        startOPCServerToolStripMenuItem, stopOPCServerToolStripMenuItem, restartOPCServerToolStripMenuItem,
                        openPanelMenuItem, openConfiguratorMenuItem, openAboutBoxMenuItem, exitMenuItem
                    });
                }
                contextMenu.Name = "cmsMain";

                notifyIcon = new NotifyIcon();
                notifyIcon.DoubleClick += notifyIcon_DoubleClick;
                // Starts blue until the first watchdog check reports a real state.
                setIcon(OPCSERVERSTATE.NOT_CONNECTED);
                notifyIcon.Text = "Compass OPC Server Control";
                notifyIcon.Visible = true;
                notifyIcon.ContextMenuStrip = contextMenu;

                // Window events are hooked here rather than in XAML; OnClosed later removes its
                // own handler.
                Loaded += OnLoaded;
                StateChanged += OnStateChanged;
                Closing += OnClosing;
                Closed += OnClosed;
            }
            catch (Exception ex)
            {
                // Failures are logged instead of rethrown so the window still loads, possibly
                // without a tray icon or menu.
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            finally
            {
                // Runs in finally so the Initialized event is raised even if setup failed.
                base.OnInitialized(e);
            }
        }

        /// <summary>
        /// Builds both icon forms from one resource stream: a WPF BitmapImage for the windows and a
        /// System.Drawing.Icon for the tray.
        /// </summary>
        private static Icons LoadIcon(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad makes EndInit read the whole stream now, so the image stays valid after
                // the stream is disposed.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // The bitmap decode advanced the stream, so it is rewound before the Icon
                // constructor reads the same bytes.
                stream.Position = 0;
                return new Icons { Icon = new System.Drawing.Icon(stream), IconImage = image };
            }
        }

        private static ToolStripMenuItem CreateMenuItem(string name, string text, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem();
            item.Name = name;
            item.Text = text;
            item.Click += onClick;
            return item;
        }

        /// <summary>
        /// Maps a state to an icon and applies it to the tray and to each window, using
        /// Dispatcher.Invoke to run each window update on that window's thread.
        /// </summary>
        private void setIcon(OPCSERVERSTATE state)
        {
            lock (notifyIconLock)
            {
                try
                {
                    string iconKey;
                    switch (state)
                    {
                        // CONNECTED becomes red and WORKING green; NOT_CONNECTED and any other
                        // value fall to blue.
                        case OPCSERVERSTATE.CONNECTED:
                            iconKey = "RedIcon";
                            break;
                        case OPCSERVERSTATE.WORKING:
                            iconKey = "GreenIcon";
                            break;
                        default:
                            iconKey = "BlueIcon";
                            break;
                    }

                    // Null checks cover the time after OnClosed has cleared these references and
                    // the case where no logger window was created.
                    if (notifyIcon != null)
                    {
                        notifyIcon.Icon = IconHandles[iconKey].Icon;
                    }
                    if (panelWindow != null)
                    {
                        panelWindow.Dispatcher.Invoke(new Action(() => panelWindow.setIcon(IconHandles[iconKey].IconImage)));
                    }
                    if (configuratorWindow != null)
                    {
                        configuratorWindow.Dispatcher.Invoke(new Action(() => configuratorWindow.setIcon(IconHandles[iconKey].IconImage)));
                    }
                    if (aboutWindow != null)
                    {
                        aboutWindow.Dispatcher.Invoke(new Action(() => aboutWindow.setIcon(IconHandles[iconKey].IconImage)));
                    }
                    if (loggerWindow != null)
                    {
                        loggerWindow.Dispatcher.Invoke(new Action(() => loggerWindow.setIcon(IconHandles[iconKey].IconImage)));
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so a failed icon update does not stop the
                    // watchdog handler that called it.
                    Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                    Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
                }
            }
        }

        private void showPanel()
        {
            try
            {
                // Show, restore from minimized and Activate in turn, so a hidden, minimized or
                // background panel ends up visible in front.
                panelWindow.Show();
                if (panelWindow.WindowState == WindowState.Minimized)
                {
                    panelWindow.WindowState = WindowState.Normal;
                }
                panelWindow.Activate();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug("Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Start, stop and restart are switched as a group so only one service request is pending
        /// at a time.
        /// </summary>
        private void enableStartStopMenuItem(bool enable)
        {
            startOPCServerToolStripMenuItem.Enabled = enable;
            stopOPCServerToolStripMenuItem.Enabled = enable;
            restartOPCServerToolStripMenuItem.Enabled = enable;
        }

        /// <summary>
        /// Re-enables the menu whatever the outcome; the success flag is not used here.
        /// </summary>
        private void OnStartingCompleted(object sender, bool success)
        {
            // The completion may arrive on a worker thread, while WinForms menu items must be
            // changed on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => enableStartStopMenuItem(true)));
                return;
            }
            enableStartStopMenuItem(true);
        }

        private void OnStoppingCompleted(object sender, bool success)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => enableStartStopMenuItem(true)));
                return;
            }
            enableStartStopMenuItem(true);
        }

        /// <summary>
        /// Called by the watchdog: checks the connection, updates the icons, fills the logger
        /// window once per connection, restarts the client if the check failed, and restarts the
        /// watchdog.
        /// </summary>
        private void OnBowWow(object sender, EventArgs e)
        {
            bool connected = false;
            bool working = false;
            OPCSERVERSTATE state = OPCSERVERSTATE.NOT_CONNECTED;
            try
            {
                if (trayCommClient != null)
                {
                    // CheckConnection returns whether the server can be reached and reports
                    // through the out parameter whether it is working.
                    connected = trayCommClient.CheckConnection(out working);
                }
                // Working takes precedence: working true gives WORKING (green), connected only
                // gives CONNECTED (red), neither leaves NOT_CONNECTED (blue).
                if (working)
                {
                    state = OPCSERVERSTATE.WORKING;
                }
                else if (connected)
                {
                    state = OPCSERVERSTATE.CONNECTED;
                }
                setIcon(state);
                // The full history is fetched once; after that, single events arrive through
                // OnLogMessageReceived.
                if (!logWindowInitialized)
                {
                    updateLoggerWindow();
                    logWindowInitialized = true;
                }
                // A failed check restarts the client and clears the flag, so the next successful
                // tick reloads the history.
                if (!connected)
                {
                    trayCommClient.restart();
                    logWindowInitialized = false;
                }
                // Restarting the watchdog after every check keeps the supervision cycle going.
                if (trayCommWatchDog != null)
                {
                    trayCommWatchDog.restart();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Raised by the panel window; fetches the server status and hands it to the panel on that
        /// panel's UI thread.
        /// </summary>
        private void OnPanelWindowUpdateRequested(object sender, EventArgs e)
        {
            // The sender is expected to be a PanelWindow; any other sender yields null and the
            // exception is logged below.
            PanelWindow requestingPanel = sender as PanelWindow;
            TrayComOPCServerStatus serverState = null;
            try
            {
                if (trayCommClient != null)
                {
                    // The status is fetched on the calling thread before marshaling, so the remote
                    // call does not block the panel's dispatcher.
                    serverState = trayCommClient.GetOPCServerState();
                    if (!requestingPanel.Dispatcher.CheckAccess())
                    {
                        requestingPanel.Dispatcher.Invoke(new Action(() => requestingPanel.update(serverState)));
                    }
                    else
                    {
                        requestingPanel.update(serverState);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Raised by the logger window when it asks for the stored messages again.
        /// </summary>
        private void OnLogMessagesRequested(object sender, EventArgs e)
        {
            updateLoggerWindow();
        }

        /// <summary>
        /// Asks the server to log system information; the result reaches the logger window through
        /// the pushed log events.
        /// </summary>
        private void OnSystemInfoRequested(object sender, EventArgs e)
        {
            try
            {
                if (trayCommClient != null)
                {
                    trayCommClient.LogSystemInfo();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces the logger window content with the complete event list from the server; does
        /// nothing without a client or a logger window.
        /// </summary>
        private void updateLoggerWindow()
        {
            List<TrayCommLogEvent> logEvents = null;
            try
            {
                if (trayCommClient != null && loggerWindow != null)
                {
                    logEvents = trayCommClient.GetLogEvents();
                    if (!loggerWindow.Dispatcher.CheckAccess())
                    {
                        loggerWindow.Dispatcher.Invoke(new Action(() => loggerWindow.update(logEvents)));
                    }
                    else
                    {
                        loggerWindow.update(logEvents);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds one pushed event to the logger window; events are dropped when no logger window was
        /// created.
        /// </summary>
        private void OnLogMessageReceived(object sender, TrayCommLogEvent logEvent)
        {
            try
            {
                if (loggerWindow == null)
                {
                    return;
                }
                if (!loggerWindow.Dispatcher.CheckAccess())
                {
                    loggerWindow.Dispatcher.Invoke(new Action(() => loggerWindow.update(logEvent)));
                }
                else
                {
                    loggerWindow.update(logEvent);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Any state change, including a restore from the taskbar or the system menu, is forced
        /// straight back to minimized so the main window never shows.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// A close request while the window is not minimized is turned into a minimize.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (WindowState != WindowState.Minimized)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Tears down in order: tray icon, static and window event handlers, window references,
        /// then the watchdog before the client so no new check starts against a stopping client.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                if (notifyIcon != null)
                {
                    // Hiding the icon before disposing removes it from the notification area
                    // immediately.
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
                // Static events would otherwise keep this window reachable after it closes.
                ServiceHelper.OnStartingCompleted -= OnStartingCompleted;
                ServiceHelper.OnStoppingCompleted -= OnStoppingCompleted;
                panelWindow.OnUpdateRequested -= OnPanelWindowUpdateRequested;
                panelWindow = null;
                if (loggerWindow != null)
                {
                    loggerWindow.OnSystemInfoRequested -= OnSystemInfoRequested;
                    loggerWindow.OnLogMessagesRequested -= OnLogMessagesRequested;
                }
                loggerWindow = null;
                aboutWindow = null;
                trayCommWatchDog.stop();
                if (trayCommClient != null)
                {
                    trayCommClient.stop();
                }
                trayCommWatchDog.OnBowWow -= OnBowWow;
                // The handler removes itself so a later Closed event does not run this teardown a
                // second time.
                Closed -= OnClosed;
                Logger.Log.Info("OPC Server Control will exit");
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Double-clicking the tray icon is a shortcut for "Open panel".
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            showPanel();
        }

        private void startOPCServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each request disables the three service items until ServiceHelper reports completion
            // through OnStartingCompleted or OnStoppingCompleted.
            ServiceHelper.Start(OPC_SERVER_SERVICE_NAME);
            enableStartStopMenuItem(false);
        }

        private void stopOPCServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ServiceHelper.Stop(OPC_SERVER_SERVICE_NAME);
            enableStartStopMenuItem(false);
        }

        private void restartOPCServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Re-enabling depends on a completion event arriving; if none comes, the items stay
            // disabled.
            ServiceHelper.Restart(OPC_SERVER_SERVICE_NAME);
            enableStartStopMenuItem(false);
        }

        private void openPanelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            showPanel();
        }

        /// <summary>
        /// Same show, restore and activate sequence as showPanel, applied to the configurator
        /// window.
        /// </summary>
        private void openConfiguratorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                configuratorWindow.Show();
                if (configuratorWindow.WindowState == WindowState.Minimized)
                {
                    configuratorWindow.WindowState = WindowState.Normal;
                }
                configuratorWindow.Activate();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug("Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reached only through the "Open messages" item, which exists only when loggerWindow was
        /// created.
        /// </summary>
        private void openMessagesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                loggerWindow.Show();
                if (loggerWindow.WindowState == WindowState.Minimized)
                {
                    loggerWindow.WindowState = WindowState.Normal;
                }
                loggerWindow.Activate();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug("Exception Stack: " + ex.StackTrace);
            }
        }

        private void openAboutBoxToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                aboutWindow.Show();
                if (aboutWindow.WindowState == WindowState.Minimized)
                {
                    aboutWindow.WindowState = WindowState.Normal;
                }
                aboutWindow.Activate();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug("Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shutting down the application closes this window, so OnClosed runs the cleanup before
        /// the process ends.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }
    }
}
