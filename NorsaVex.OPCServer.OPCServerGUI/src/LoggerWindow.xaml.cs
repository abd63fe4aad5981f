/*
 * Code-behind for a log viewer window that lists TrayCommLogEvent entries passed in through the
 * update overloads, and can clear, save or pin that list. The window does not fetch log data
 * itself: its two request handlers only raise events, which the owner can answer by calling
 * update. Closing the window hides it, so the instance and its list survive.
 */
using NorsaVex.OPCServer.TrayCommunicationLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace NorsaVex.OPCServer.OPCServerGUI
{
    /// <summary>
    /// Interaction logic for LoggerWindow.xaml
    /// </summary>
    public partial class LoggerWindow : System.Windows.Window
    {
        /// <summary>
        /// The events start with empty delegates, so raising them needs no null check even when
        /// nothing has subscribed.
        /// </summary>
        public event EventHandler OnSystemInfoRequested = delegate { };
        public event EventHandler OnLogMessagesRequested = delegate { };

        public LoggerWindow()
        {
            InitializeComponent();
            this.listViewLogMessages.Items.Clear();
        }

        public void setIcon(ImageSource icon)
        {
            this.Icon = icon;
        }

        public void update(List<TrayCommLogEvent> logEvents)
        {
            // A null list is ignored, and the entries are appended in order after those already
            // shown.
            if (logEvents != null)
            {
                foreach (TrayCommLogEvent logEvent in logEvents)
                {
                    this.listViewLogMessages.Items.Add(logEvent);
                }
            }
        }

        public void update(TrayCommLogEvent logEvent)
        {
            if (logEvent != null)
            {
                this.listViewLogMessages.Items.Add(logEvent);
            }
        }


        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        private String getMessages()
        {
            String messages = String.Empty;

            // Each row is cast to TrayCommLogEvent and written as its timestamp, thread name in
            // brackets, level and message, one entry per line.
            foreach (TrayCommLogEvent logEvent in this.listViewLogMessages.Items)
            {
                messages += String.Format("{0} [{1}] {2} {3}{4}", logEvent.TimeStamp, logEvent.ThreadName, logEvent.Level, logEvent.Message, Environment.NewLine);
            }
            return messages;
        }

        private void OnClear_Click(object sender, RoutedEventArgs e)
        {
            this.listViewLogMessages.Items.Clear();
        }

        private void OnTopMost_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            // The menu item's check state is toggled here and then sets Topmost, so the two stay
            // in step.
            menuItem.IsChecked = !menuItem.IsChecked;
            Topmost = menuItem.IsChecked;
        }

        private void OnSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Log files (*.txt)|*.txt|All files (*.*)|*.*";
            saveFileDialog.FilterIndex = 0;
            if (saveFileDialog.ShowDialog() == true)
            {
                if (saveFileDialog.FileName != String.Empty)
                {
                    // StreamWriter opened with a path replaces any existing file with the full
                    // list text.
                    StreamWriter sw = new StreamWriter(saveFileDialog.FileName);
                    sw.Write(this.getMessages());
                    sw.Close();
                }
            }
        }

        private void OnGetLogMessages_Click(object sender, RoutedEventArgs e)
        {
            // Raises the event with null event args.
            this.OnLogMessagesRequested(this, null);
        }

        private void OnGetSystemInfo_Click(object sender, RoutedEventArgs e)
        {
            this.OnSystemInfoRequested(this, null);
        }
    }
}
