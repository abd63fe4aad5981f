/*
 * A WPF window for editing OPC server settings in three grids: CVM endpoints, UA client endpoints
 * and UA security profiles. All three grids are bound to the lists of one in-memory
 * OPCServerSettings object. The default constructor first handles the maintenance command-line
 * flags and shuts down if any is given; otherwise it makes sure persisted settings exist, and
 * OnLoaded then loads the stored current settings or defaults. Header clicks toggle whole columns,
 * and the buttons save, restore defaults or refresh the edit. Saving goes through
 * askAndStoreConfiguration, which writes the settings, reads them back, rebinds the grids and
 * offers a service restart. On closing, checkChanges compares the edit with refreshed and stored
 * copies and may cancel the close or hide the window, while service start and stop results are
 * shown as message boxes on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Application = System.Windows.Application;
using NorsaVex.OPCServer.OPCServerConfiguration;
using log4net;
using System.Windows.Input;
using System.Collections.Generic;
using NorsaVex.OPCServer.OPCUtils;
using NormeTra.UaSchema;
using System.Windows.Threading;

namespace NorsaVex.OPCServer.OPCServerGUI
{
    /// <summary>
    /// Interaction logic for OPCServerConfiguratorWindow.xaml
    /// </summary>
    public partial class OPCServerConfiguratorWindow : Window
    {
        /// <summary>
        /// When true, OnClosing always cancels the close and at most hides the window, so the same
        /// instance can be shown again; only the second constructor sets it.
        /// </summary>
        private bool prohibitClosing = false;
        /// <summary>
        /// Gates the unsaved-changes check in OnClosing. It stays false when a maintenance flag
        /// shuts the application down or an exception is thrown before it is set, so such a close
        /// skips checkChanges and its dialogs.
        /// </summary>
        private bool configurationCheck = false;
 
        /// <summary>
        /// The settings being edited. The grids bind directly to its lists, so cell edits and
        /// header toggles change this object in place, and save and the close check compare this
        /// object with the stored copy.
        /// </summary>
        private OPCServerSettings CurrentOPCServerSettings { get; set; }

        /// <summary>
        /// Every read and write of stored settings in this window goes through this one manager
        /// instance.
        /// </summary>
        private OPCServerConfigurationManager opcServerConfigurationManager = new OPCServerConfigurationManager();

        /// <summary>
        /// Normal start: handles the maintenance flags, makes sure persisted settings exist and
        /// subscribes to service and close events; the settings for the grids are loaded later in
        /// OnLoaded.
        /// </summary>
        public OPCServerConfiguratorWindow()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // args.Contains compares whole arguments with default string equality, so a flag
                // is recognized only when passed exactly, slash and casing included.
                bool saveDefaultConfiguration = args.Contains("/storeDefaultConfigurationSettings");
                bool saveDefaultInstallation = args.Contains("/storeDefaultInstallationSettings");
                bool deleteAllSettings = args.Contains("/deleteAllSettings");

                ServiceHelper.OnStartingCompleted += OnStartingCompleted;
                ServiceHelper.OnStoppingCompleted += OnStoppingCompleted;
                Closed += OnClosed;

                // The log configuration is set before anything is logged, so the about lines and
                // the command line below already go through it.
                NorsaVex.OPCServer.OPCServerConfiguration.Logger.SetConfigFile("OPCServerConfigurator.log.config");
                var aboutInfo = NorsaVex.OPCServer.OPCServerGUI.AboutInfo.GetAboutInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location + @"\" + Assembly.GetEntryAssembly().GetName().Name)).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (var aboutInfoLine in aboutInfo)
                {
                    Logger.Log.Info(aboutInfoLine);
                }
                
                Logger.Log.Info(string.Format("start execution, command line {0}", string.Join(", ", Environment.GetCommandLineArgs())));

                // The three flags are handled in this order, so passing them together first
                // deletes everything and then writes the requested defaults.
                if (deleteAllSettings)
                {
                    opcServerConfigurationManager.deleteAllConfigurationSettings();
                }

                if (saveDefaultConfiguration)
                {
                    // Defaults are written into both the current and the persisted group.
                    opcServerConfigurationManager.storeConfigurationSettings(opcServerConfigurationManager.initDefaultConfigurationSettings(true), OPCServerConfigurationManager.SETTINGS_GROUP.CURRENT_AND_PERSISTED_SETTINGS);
                }

                if (saveDefaultInstallation)
                {
                    opcServerConfigurationManager.storeInstallationSettings(opcServerConfigurationManager.initDefaultInstallationSettings());
                }

                // Any maintenance flag ends the run here: Shutdown is requested and
                // InitializeComponent is skipped. configurationCheck stays false, so closing does
                // not ask about changes.
                if (deleteAllSettings | saveDefaultConfiguration | saveDefaultInstallation)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // Only the persisted group is checked here. When it is empty it is seeded with
                // defaults, while the current group is left for OnLoaded to read.
                OPCServerSettings opcServerSettings = opcServerConfigurationManager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.PERSISTED_SETTINGS, false);
                if (opcServerSettings == null)
                {
                    opcServerConfigurationManager.storeConfigurationSettings(opcServerConfigurationManager.initDefaultConfigurationSettings(true), OPCServerConfigurationManager.SETTINGS_GROUP.PERSISTED_SETTINGS);
                }

                // Reached only after the startup steps above succeeded without an exception.
                configurationCheck = true;

                CurrentOPCServerSettings = null;

                InitializeComponent();

                // The icon is loaded from a resource built into the application, addressed by a
                // pack URI.
                Uri iconUri = new Uri("pack://application:,,,/OPC Server gray.ico", UriKind.RelativeOrAbsolute);
                this.Icon = BitmapFrame.Create(iconUri);
                // The about text is split on new lines, and its second line becomes the version
                // label; a text of fewer than two lines throws here and the catch below logs it.
                Version.Text = aboutInfo[1];
            }
            catch (Exception ex)
            {
                // new StackFrame().GetMethod() gives the running method's name for the log. The
                // exception is logged and not rethrown, so the window is still created.
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Skips the command-line handling and the persisted-settings check, and subscribes neither
        /// to the service events nor to Closed. configurationCheck is set at once, so every close
        /// runs the change check.
        /// </summary>
        public OPCServerConfiguratorWindow(bool prohibitClosing)
        {
            try
            {
                this.prohibitClosing = prohibitClosing;
                configurationCheck = true;

                CurrentOPCServerSettings = null;

                InitializeComponent();

                var aboutInfo = NorsaVex.OPCServer.OPCServerGUI.AboutInfo.GetAboutInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location + @"\" + Assembly.GetEntryAssembly().GetName().Name)).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                Version.Text = aboutInfo[1];
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Lets the owner set the icon, which this second constructor does not load itself.
        /// </summary>
        public void setIcon(ImageSource icon)
        {
            Icon = icon;
        }

        /// <summary>
        /// checkChanges returns true when the user cancelled the save prompt or when a refresh
        /// replaced the settings; that result decides whether the close goes ahead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (configurationCheck)
            {
                bool storeChangesCancelled = checkChanges();
                if (prohibitClosing)
                {
                    // With prohibitClosing the window is never closed; it is hidden unless the
                    // check asked to keep it visible, for example after Cancel in the prompt.
                    e.Cancel = true;
                    if (!storeChangesCancelled) Hide();
                }
                else
                {
                    e.Cancel = storeChangesCancelled;
                }
            }
        }
        /// <summary>
        /// ServiceHelper's events are static, so the handlers are removed here; otherwise the type
        /// would keep this window reachable and would still raise message boxes from it after
        /// closing.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                // unsubscribe all event handlers

                NorsaVex.OPCServer.OPCUtils.ServiceHelper.OnStartingCompleted -= OnStartingCompleted;
                NorsaVex.OPCServer.OPCUtils.ServiceHelper.OnStoppingCompleted -= OnStoppingCompleted;
                Closed -= OnClosed;

                Logger.Log.Info("OPC Server Configurator will exit");
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// A null settings object leaves all three grids bound as they were.
        /// </summary>
        private void initControls(OPCServerSettings opcServerSettings)
        {
            if (opcServerSettings != null) {
                initCVMEndPointSettings(opcServerSettings.CVMEndPointSettings);
                initUAEndPointSettings(opcServerSettings.UAEndPointSettings);
                initUASecurityProfiles(opcServerSettings.UASecurityProfiles);
            }
        }
        private void initCVMEndPointSettings(List<CVMEndPointSettings> endPointSettings)
        {
            // Clearing ItemsSource before assigning forces the grid to rebuild its rows even when
            // the same list is passed again, as the header toggles do after changing items in
            // place.
            dataGridCVMInterfaces.ItemsSource = null;
            dataGridCVMInterfaces.ItemsSource = endPointSettings;
            dataGridCVMInterfaces.Items.Refresh();
        }
        private void initUAEndPointSettings(List<UAEndPointSettings> endPointSettings)
        {
            dataGridUAClientInterfaces.ItemsSource = null;
            dataGridUAClientInterfaces.ItemsSource = endPointSettings;
            dataGridCVMInterfaces.Items.Refresh();
        }
        private void initUASecurityProfiles(NormeTra.UaSchema.ListOfSecurityProfiles securityProfiles)
        {
            dataGridUASecurityProfiles.ItemsSource = null;
            dataGridUASecurityProfiles.ItemsSource = securityProfiles;
            dataGridCVMInterfaces.Items.Refresh();
        }
        /// <summary>
        /// Returns true when closing should be held back, and false at once when there is no edit.
        /// The edit is first refreshed, and a changed result replaces the edit, is shown, and
        /// returns true so the user can check it. Otherwise the edit is compared with the stored
        /// current settings, and if they differ or none are stored the user is asked: Yes saves, No
        /// discards, Cancel returns true.
        /// </summary>
        private bool checkChanges()
        {
            bool storeChangesCancelled = false;

            OPCServerSettings refreshedSettings;

            if (CurrentOPCServerSettings != null)
            {
                refreshedSettings = opcServerConfigurationManager.RefreshConfigurationSettings(CurrentOPCServerSettings);
                // Compares values via the == that OPCServerSettings overloads; an unchanged result
                // means no adapter change was detected, and only then is the edit compared with
                // what is stored.
                if (refreshedSettings == CurrentOPCServerSettings)
                {
                    OPCServerSettings opcServerCurrentSettings = opcServerConfigurationManager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.CURRENT_SETTINGS, false);
                    if (opcServerCurrentSettings != null && CurrentOPCServerSettings != null)
                    {
                        // Compares values via the != that OPCServerSettings overloads, so the
                        // prompt appears only when the stored settings differ from the edited
                        // ones.
                        if (opcServerCurrentSettings != CurrentOPCServerSettings)
                        {
                            // Without registry access the user is only informed; nothing is saved
                            // and the close continues.
                            if (opcServerConfigurationManager.isRegistryAccessible())
                            {
                                MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show("The configuration contains unsaved changes.\n\rDo you want to save the configuration? \n\rOtherwise your changes will be lost.", "Question", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                // Cancel keeps the window open, while No falls through and lets it
                                // close with the edit discarded.
                                if (messageBoxResult != MessageBoxResult.Cancel)
                                {
                                    if (messageBoxResult == MessageBoxResult.Yes)
                                    {
                                        askAndStoreConfiguration(CurrentOPCServerSettings);
                                    }
                                }
                                else
                                {
                                    storeChangesCancelled = true;
                                }
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("The configuration contains unsaved changes, which cannot be saved.\n\rPlease try again in administrator mode!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }
                    else if (opcServerCurrentSettings == null && CurrentOPCServerSettings != null)
                    {
                        if (opcServerConfigurationManager.isRegistryAccessible())
                        {
                            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show("The OPC Server does not have a configuration up to now.\n\rDo you want to save the configuration? \n\rOtherwise the OPC Server will not be able to get started", "Question", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                            if (messageBoxResult != MessageBoxResult.Cancel)
                            {
                                if (messageBoxResult == MessageBoxResult.Yes)
                                {
                                    askAndStoreConfiguration(CurrentOPCServerSettings);
                                }
                            }
                            else
                            {
                                storeChangesCancelled = true;
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("The OPC Server does not have configuration up to now and your settings cannot be saved.\n\rPlease try again in administrator mode!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("The configuration has been updated due to modifications of network adapters.\n\rPlease check your configuration!", "Information", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    CurrentOPCServerSettings = refreshedSettings;
                    initControls(CurrentOPCServerSettings);
                    // Returning true keeps the window open so the replaced settings can be seen,
                    // even though no prompt was answered.
                    storeChangesCancelled = true;
                }
            }
            return storeChangesCancelled;
        }
        /// <summary>
        /// Writes the settings into the current group. On success it reads them back with the flag
        /// true and rebinds the grids to that object, so later comparisons start from what was
        /// actually stored.
        /// </summary>
        private void askAndStoreConfiguration(OPCServerSettings opcServerSettings)
        {
            if (opcServerConfigurationManager.isRegistryAccessible())
            {
                if (!opcServerConfigurationManager.storeConfigurationSettings(opcServerSettings, OPCServerConfigurationManager.SETTINGS_GROUP.CURRENT_SETTINGS))
                {

                    System.Windows.MessageBox.Show("The configuration could not be saved", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    CurrentOPCServerSettings = opcServerConfigurationManager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.CURRENT_SETTINGS, true);
                    initControls(CurrentOPCServerSettings);

                    // A restart is offered only when the service is both installed and running;
                    // otherwise the user is told the settings take effect at the next start.
                    if (ServiceHelper.IsInstalled("Compass6000OPCUAServerService") && ServiceHelper.IsRunning("Compass6000OPCUAServerService"))
                    {
                        if (System.Windows.MessageBox.Show("The configuration has been saved.\n\rDo you want to restart the OPC server to use the new configuration?", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            ServiceHelper.Restart("Compass6000OPCUAServerService");
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("The configuration has been saved and will become active when the OPC server is started", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                System.Windows.MessageBox.Show("The configuration could not be saved.\n\rTry again in administrator mode!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Gives grid cells single-click editing for the mouse-down and text-input preview
        /// handlers. Cells that are read-only, already editing or not inside a DataGrid are left
        /// alone, and the cell is focused first.
        /// </summary>
        private static void startEditing(DataGridCell cell, RoutedEventArgs e)
        {
            if (cell == null || cell.IsEditing || cell.IsReadOnly)
                return;

            var grid = findVisualParent<DataGrid>(cell);
            if (grid == null) return;

            if (!cell.IsFocused)
            {
                cell.Focus();
            }

            // A check box cell only gets its row, or the cell itself when selection is per cell,
            // selected. No edit is begun and the event is not marked handled, so the click goes on
            // to the check box.
            if (cell.Content is CheckBox)
            {
                if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
                {
                    DataGridRow row = findVisualParent<DataGridRow>(cell);
                    if (row != null && !row.IsSelected)
                    {
                        row.IsSelected = true;
                    }
                }
                else
                {
                    if (!cell.IsSelected)
                        cell.IsSelected = true;
                }
            }
            else
            {
                ComboBox combo = cell.Content as ComboBox;
                if (combo != null)
                {
                    // The empty delegate is invoked at Background priority and returns only after
                    // queued work of higher priority, such as layout of the editing element, has
                    // run; only then is the drop-down opened.
                    grid.BeginEdit(e);
                    cell.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                    combo.IsDropDownOpen = true;
                }
            }
        }
        /// <summary>
        /// Walks up the visual tree starting with the element itself, so an element that is already
        /// a T is returned as is. The walk ends with null at the root or at a parent that is not a
        /// UIElement.
        /// </summary>
        private static T findVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                T correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent) as UIElement;
            }
            return null;
        }

        /// <summary>
        /// Dispatcher.Invoke shows the box on the UI thread whichever thread raises the event, and
        /// blocks that thread until the box is closed.
        /// </summary>
        private void OnStartingCompleted(object sender, bool success)
        {
            if (success)
            {
                Application.Current.Dispatcher.Invoke(new Func<MessageBoxResult>(() => { return System.Windows.MessageBox.Show("The Compass 6000 OPC UA Server has been started", "Information", MessageBoxButton.OK, MessageBoxImage.Information); }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Func<MessageBoxResult>(() => { return System.Windows.MessageBox.Show("The Compass 6000 OPC UA Server could not be started", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }
        /// <summary>
        /// Reports the stop result the same way OnStartingCompleted reports the start result.
        /// </summary>
        private void OnStoppingCompleted(object sender, bool success)
        {
            if (success)
            {
                Application.Current.Dispatcher.Invoke(new Func<MessageBoxResult>(() => { return System.Windows.MessageBox.Show("The Compass 6000 OPC UA Server has been stopped", "Information", MessageBoxButton.OK, MessageBoxImage.Information); }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Func<MessageBoxResult>(() => { return  System.Windows.MessageBox.Show("The Compass 6000 OPC UA Server could not be stopped", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }));

            }
        }
        /// <summary>
        /// Loads the stored current settings with the flag true. If none are stored, unsaved
        /// defaults are used, so the close check later finds no stored copy and offers to save
        /// them.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            CurrentOPCServerSettings = opcServerConfigurationManager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.CURRENT_SETTINGS, true);
            if (CurrentOPCServerSettings == null)
            {
                CurrentOPCServerSettings = opcServerConfigurationManager.initDefaultConfigurationSettings(false);
            }

            initControls(CurrentOPCServerSettings);
        }
        /// <summary>
        /// sender is null when the handler is attached to something other than a DataGridCell, and
        /// startEditing then returns at once.
        /// </summary>
        private void OnDataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            startEditing(sender as DataGridCell, e);
        }
        private void OnDataGridCell_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            startEditing(sender as DataGridCell, e);
        }
  

        /// <summary>
        /// Clicking a header toggles that column for every endpoint: if all entries are off, all
        /// are turned on, otherwise all are turned off. With three endpoints of which one is used,
        /// FindAll finds two unused, 2 != 3, so all three become unused. An empty list gives 0 == 0
        /// and nothing to change.
        /// </summary>
        private void OnDataGridUAClientInterfaces_ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGridColumnHeader dataGridColumnHeader = e.OriginalSource as DataGridColumnHeader;
                if (dataGridColumnHeader != null)
                {
                    bool allOn;
                    // Columns are matched by their header text, so renaming a header in the markup
                    // disables its toggle.
                    if (dataGridColumnHeader.Column.Header.ToString() == "Use")
                    {
                        allOn = false;
                        if (CurrentOPCServerSettings.UAEndPointSettings.FindAll(x => !x.IsUsed).Count == CurrentOPCServerSettings.UAEndPointSettings.Count)
                        {
                            allOn = true;
                        }
                        foreach (UAEndPointSettings endPointSetting in CurrentOPCServerSettings.UAEndPointSettings)
                        {
                            endPointSetting.IsUsed = allOn;
                        }
                        // Rebinding makes the grid show the values that were changed in place.
                        initUAEndPointSettings(CurrentOPCServerSettings.UAEndPointSettings);
                    }
                    else if (dataGridColumnHeader.Column.Header.ToString() == "Enable no security")
                    {
                        allOn = false;
                        if (CurrentOPCServerSettings.UAEndPointSettings.FindAll(x => !x.EnableNoSecurity).Count == CurrentOPCServerSettings.UAEndPointSettings.Count)
                        {
                            allOn = true;
                        }
                        foreach (UAEndPointSettings endPointSetting in CurrentOPCServerSettings.UAEndPointSettings)
                        {
                            endPointSetting.EnableNoSecurity = allOn;
                        }
                        initUAEndPointSettings(CurrentOPCServerSettings.UAEndPointSettings);
                    }
                    else if (dataGridColumnHeader.Column.Header.ToString() == "Enable sign only")
                    {
                        allOn = false;
                        if (CurrentOPCServerSettings.UAEndPointSettings.FindAll(x => !x.EnableSignOnly).Count == CurrentOPCServerSettings.UAEndPointSettings.Count)
                        {
                            allOn = true;
                        }
                        foreach (UAEndPointSettings endPointSetting in CurrentOPCServerSettings.UAEndPointSettings)
                        {
                            endPointSetting.EnableSignOnly = allOn;
                        }
                        initUAEndPointSettings(CurrentOPCServerSettings.UAEndPointSettings);
                    }
                    else if (dataGridColumnHeader.Column.Header.ToString() == "Enable sign and encrypt")
                    {
                        allOn = false;
                        if (CurrentOPCServerSettings.UAEndPointSettings.FindAll(x => !x.EnableSignAndEncrypt).Count == CurrentOPCServerSettings.UAEndPointSettings.Count)
                        {
                            allOn = true;
                        }
                        foreach (UAEndPointSettings endPointSetting in CurrentOPCServerSettings.UAEndPointSettings)
                        {
                            endPointSetting.EnableSignAndEncrypt = allOn;
                        }
                        initUAEndPointSettings(CurrentOPCServerSettings.UAEndPointSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                // When CurrentOPCServerSettings is null the list lookups throw, and this catch
                // logs the exception with nothing changed.
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// The same all-off-then-on, otherwise-off toggle as the UA endpoint grid, for the Use
        /// column only.
        /// </summary>
        private void OnDataGridCVMInterfaces_ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGridColumnHeader dataGridColumnHeader = e.OriginalSource as DataGridColumnHeader;
                if (dataGridColumnHeader != null)
                {
                    if (dataGridColumnHeader.Column.Header.ToString() == "Use")
                    {
                        bool allOn = false;
                        if (CurrentOPCServerSettings.CVMEndPointSettings.FindAll(x => !x.IsUsed).Count == CurrentOPCServerSettings.CVMEndPointSettings.Count)
                        {
                            allOn = true;
                        }
                        foreach (CVMEndPointSettings endPointSetting in CurrentOPCServerSettings.CVMEndPointSettings)
                        {
                            endPointSetting.IsUsed = allOn;
                        }
                        initCVMEndPointSettings(CurrentOPCServerSettings.CVMEndPointSettings);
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
        /// The same toggle, applied to the Enabled flag of every security profile.
        /// </summary>
        private void OnDataGridUASecurityProfiles_ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGridColumnHeader dataGridColumnHeader = e.OriginalSource as DataGridColumnHeader;
                if (dataGridColumnHeader != null)
                {
                    if (dataGridColumnHeader.Column.Header.ToString() == "Use")
                    {
                        bool allOn = false;
                        if (CurrentOPCServerSettings.UASecurityProfiles.FindAll(x => !x.Enabled).Count == CurrentOPCServerSettings.UASecurityProfiles.Count)
                        {
                            allOn = true;
                        }
                        foreach (NormeTra.UaSchema.SecurityProfile securityProfile in CurrentOPCServerSettings.UASecurityProfiles)
                        {
                            securityProfile.Enabled = allOn;
                        }
                        initUASecurityProfiles(CurrentOPCServerSettings.UASecurityProfiles);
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
        /// Reads the stored current settings with the flag false and compares them with the edit.
        /// If they differ or nothing is stored, askAndStoreConfiguration runs; if they are equal, a
        /// notice is shown; with no edit, nothing happens.
        /// </summary>
        private void OnSaveConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OPCServerSettings opcServerSettings = opcServerConfigurationManager.restoreConfigurationSettings(OPCServerConfigurationManager.SETTINGS_GROUP.CURRENT_SETTINGS, false);
                if (opcServerSettings != null && CurrentOPCServerSettings != null)
                {
                    // Compares values via the != that OPCServerSettings overloads, so a freshly
                    // restored object equal to the edited one reaches "No changes".
                    if (opcServerSettings != CurrentOPCServerSettings)
                    {
                        askAndStoreConfiguration(CurrentOPCServerSettings);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("No changes have been made and saved", "Info", MessageBoxButton.OK, MessageBoxImage.Information);;
                    }
                }
                else if (opcServerSettings == null && CurrentOPCServerSettings != null)
                {
                    askAndStoreConfiguration(CurrentOPCServerSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Replaces the edit with defaults in memory only; nothing is stored until Save, and a
        /// later close prompts if the defaults differ from the stored settings.
        /// </summary>
        private void OnRestoreDefaultConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (System.Windows.MessageBox.Show("All settings will be reverted to the factory default configuration\n\rDo you want to continue?", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    CurrentOPCServerSettings = opcServerConfigurationManager.initDefaultConfigurationSettings(false);
                    initControls(CurrentOPCServerSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Runs the same refresh that checkChanges uses and shows the result without asking; the
        /// result replaces the edit and is stored only when saved.
        /// </summary>
        private void OnRefreshConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CurrentOPCServerSettings = opcServerConfigurationManager.RefreshConfigurationSettings(CurrentOPCServerSettings);
                initControls(CurrentOPCServerSettings);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

    }
}
