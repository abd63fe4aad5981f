/*
 * Code-behind for the About window, which fills its label with the server executable's version and
 * machine details when it loads. It hides instead of closing, so the same instance can be shown
 * again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace NorsaVex.OPCServer.OPCServerGUI
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }

        public void setIcon(ImageSource icon)
        {
            this.Icon = icon;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The executable is looked up in the entry assembly's folder. A failure here is
                // logged with the method name and stack trace rather than thrown.
                this.AboutLabel.Content = AboutInfo.GetAboutInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\CompassOPCServer.exe");
            }
            catch (Exception exc)
            {
                Logger.Log.Error(String.Format("{0} Exception: {1} from {2}: {3}", new StackFrame().GetMethod().Name, exc.GetType()?.ToString(), exc.Source, exc.Message));
                Logger.Log.Debug(String.Format("{0} Exception Stack: {1}", new StackFrame().GetMethod().Name, exc.StackTrace));
            }
        }
    }
}
