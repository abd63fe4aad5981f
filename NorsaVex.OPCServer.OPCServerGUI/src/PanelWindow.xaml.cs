namespace NorsaVex.OPCServer.OPCServerGUI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using NorsaVex.OPCServer.OPCUtils;
    /// <summary>
    /// Interaction logic for PanelWindow.xaml
    /// </summary>
    public partial class PanelWindow : Window
    {
        /// <summary>
        /// This event will be raised if update is requested of the caller.
        /// </summary>
        public event EventHandler OnUpdateRequested = delegate { };

        /// <summary>
        /// Milliseconds between update requests; 700 gives the 0.7 s refresh.
        /// </summary>
        private const int UPDATE_INTERVAL = 700;

        /// <summary>
        /// This updater will regularly raise the OnUpdateRequested event.
        /// </summary>
        private Watchdog updater = new Watchdog("PanelUpdater", UPDATE_INTERVAL);

        /// <summary>
        /// Initializes a new instance of the <see cref="PanelWindow"/> class.
        /// </summary>
        public PanelWindow()
        {
            this.InitializeComponent();

            // About info
            var aboutInfos = AboutInfo.GetAboutInfo(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location + @"\" + System.Reflection.Assembly.GetEntryAssembly().GetName().Name)).Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
            // Assumes the about text has at least two lines; the second one is taken as the
            // version, and fewer lines throw here during construction.
            this.Version.Text = aboutInfos[1];

            // Bind the updater to this windows function.
            this.updater.OnBowWow += OnBowWow;
        }

        /// <summary>
        /// Call this function to set the Window Icon if any
        /// </summary>
        /// <param name="icon"></param>
        public void setIcon(ImageSource icon)
        {
            this.Icon = icon;
        }

        /// <summary>
        /// Call this function to update the status view. To stop displaying the data (because 
        /// the server got disconnected) pass null to the function. This will show the information
        /// as 'not available' - nothing.
        /// </summary>
        /// <param name="OPCServerStatus">Current status of the server </param>
        public void update(NorsaVex.OPCServer.TrayCommunicationLib.TrayComOPCServerStatus OPCServerStatus)
        {
            // A null status means the server is disconnected: every list is emptied and the
            // certificate warning hidden, so stale data is never shown.
            if (OPCServerStatus != null)
            {
                // A null sub-collection leaves that list as it was instead of clearing it, so
                // partial status keeps the last known entries; an empty collection clears the
                // list.
                if (OPCServerStatus.SessionStatus != null)
                {
                    this.listViewSessionStatus.Items.Clear();
                    foreach (var item in OPCServerStatus.SessionStatus)
                    {
                        this.listViewSessionStatus.Items.Add(item);
                    }
                }

                if (OPCServerStatus.BackendEndPointStatus != null)
                {
                    this.listViewBackendEndPointStatus.Items.Clear();
                    foreach (var item in OPCServerStatus.BackendEndPointStatus)
                    {
                        this.listViewBackendEndPointStatus.Items.Add(item);
                    }
                }

                if (OPCServerStatus.ClientEndPointStatus != null)
                {
                    this.listViewClientEndPointStatus.Items.Clear();
                    foreach (var item in OPCServerStatus.ClientEndPointStatus)
                    {
                        this.listViewClientEndPointStatus.Items.Add(item);
                    }
                }

                // Unlike the lists, the warning is updated on every non-null status, with no null
                // check.
                this.CertificateWarning.Visibility = OPCServerStatus.CertificateOK ? Visibility.Hidden : Visibility.Visible;

                if (OPCServerStatus.ConfiguredBackendEndPoints != null)
                {
                    this.listViewConfiguredBackendEndPoints.Items.Clear();
                    foreach (var item in OPCServerStatus.ConfiguredBackendEndPoints)
                    {
                        this.listViewConfiguredBackendEndPoints.Items.Add(item);
                    }
                }
            }
            else
            {
                this.listViewSessionStatus.Items.Clear();
                this.listViewBackendEndPointStatus.Items.Clear();
                this.listViewClientEndPointStatus.Items.Clear();
                this.CertificateWarning.Visibility = Visibility.Hidden;
                this.listViewConfiguredBackendEndPoints.Items.Clear();
            }
        }

        /// <summary>
        /// Overridden to disable close and only hide the window - controlled by the tray handler via menu.
        /// </summary>
        /// <param name="e">Additional ClosingEventArgs</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling and hiding keeps this instance alive so the tray handler can show it
            // again; the Closed handler therefore only runs if closing is forced past this
            // override.
            e.Cancel = true;
            this.Hide();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Start the watchdog - the watchdog will periodically request an update by triggering the OnUpdateRequested event
            try
            {
                // A failure to start is only logged, leaving the panel open but never refreshed.
                this.updater.start();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception Stack: " + ex.StackTrace);
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            try
            { 
                // Detach from watchdog if this window is closed.
                this.updater.stop();
                // Unsubscribing after stop releases the watchdog's reference to this window.
                this.updater.OnBowWow -= OnBowWow;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception Stack: " + ex.StackTrace);
            }
        }

        private void OnBowWow(object sender, EventArgs e)
        {
            try
            { 
                // Tell the caller that we are interested in an OPC UA server status update
                OnUpdateRequested(this, null);
                // The next OnBowWow is only scheduled once the owner's handler has returned
                // without throwing, so a slow status fetch never overlaps another and a throwing
                // handler skips re-arming.
                this.updater.trigger();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Toggles the named menu item in the named list and copies its new checked state into
        /// Topmost; a missing list is skipped silently.
        /// </summary>
        private void checkTopMostItems(DependencyObject root, string listViewName, string menuItemName)
        {
            DependencyObject node = LogicalTreeHelper.FindLogicalNode(root, listViewName);

            // Each of the four calls toggles its own menu item and sets Topmost from it, so all
            // four items flip together and stay in step; the window ends with the state of the
            // last item found.
            if (node != null && node is ListView)
            {
                foreach (var item in (node as ListView).ContextMenu.Items)
                {
                    // Assumes every context-menu entry is a MenuItem; any other entry would throw
                    // here.
                    if ((item as MenuItem).Name == menuItemName)
                    {
                        (item as MenuItem).IsChecked = !(item as MenuItem).IsChecked;
                        this.Topmost = (item as MenuItem).IsChecked;
                    }
                }
            }
        }

        /// <summary>
        /// Toggle the topmost state of the window from the context menu of any of the status lists.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Final routed event arguments.</param>
        private void OnTopMost_Click(object sender, RoutedEventArgs e)
        {
            try
            { 
                MenuItem menuItem = sender as MenuItem;
                // Only MenuItem senders are handled; any other sender is ignored.
                if (menuItem != null)
                {
                // Get TabControl
                TabControl tabControl = (((((menuItem.Parent as ContextMenu).PlacementTarget as ListView).Parent as DockPanel).Parent as TabItem).Parent as TabControl);

                    // Changing a Menu.IsChecked changes IsChecked for all items within the complete tab
                    this.checkTopMostItems(tabControl, "listViewSessionStatus", "TopMostMenuItem1");
                    this.checkTopMostItems(tabControl, "listViewBackendEndPointStatus", "TopMostMenuItem2");
                    this.checkTopMostItems(tabControl, "listViewClientEndPointStatus", "TopMostMenuItem3");
                    this.checkTopMostItems(tabControl, "listViewConfiguredBackendEndPoints", "TopMostMenuItem4");
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name
                + " Exception Stack: " + ex.StackTrace);
            }
        }
    }
}
