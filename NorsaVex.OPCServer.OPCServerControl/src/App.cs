/*
 * Sets up the WPF application. At startup it refuses to run when another process with the same
 * name exists, and otherwise opens the main window. Any exception that reaches the UI dispatcher
 * is logged and marked handled, so the application keeps running.
 */
namespace NorsaVex.OPCServer.OPCServerControl
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The error entry carries the exception type, source and message, while the stack trace is
        /// logged only at debug level.
        /// </summary>
        public void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.Exception.GetType()?.ToString() + " from " + e.Exception.Source + ": " + e.Exception.Message);
            Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception Stack: " + e.Exception.StackTrace);
            // Marking the exception handled stops WPF from terminating the process, so the UI
            // carries on after the failure.
            e.Handled = true;
        }

        /// <summary>
        /// Handles the Startup event of the App control.
        /// Create the MainWindow.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Process _currentProcess = Process.GetCurrentProcess();
            // The count includes this process, so 1 means no other instance; with two running
            // copies it is 2 and this copy shuts down.
            int _number_of_currentprocess_instances = Process.GetProcesses().Where(p => p.ProcessName == _currentProcess.ProcessName).Count();
            if (_number_of_currentprocess_instances != 1)
            {
                Logger.Log.Error("another instance of the Compass 6000 OPC UA Server Control Panel is already running");
                MessageBox.Show("Another instance of the Compass 6000 OPC UA Server Control Panel is already running", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return;
            }
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }
    }
}
