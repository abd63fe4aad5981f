/*
 * Hidden form whose tray icon menu drives an OPCServer: start, stop and restart in the normal
 * menu, plus simulation start and stop and deleting all plants when developerMode selects the
 * developer menu. The menu handlers forward to the server, and the start, stop and startSimulation
 * handlers log any exception instead of letting it leave the handler.
 */
using static NorsaVex.OPCServer.UAInterface.Logger;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace NorsaVex.OPCServer.OPCServer
{
    public partial class frmMain : Form
    {
        private OPCServer server;

        /// <summary>
        /// InitializeComponent runs first so the menus exist; developer mode then replaces the
        /// designer's normal tray menu on both the form and the icon.
        /// </summary>
        public frmMain(OPCServer server, bool developerMode)
        {
            this.server = server;
            InitializeComponent();

            if(developerMode)
            {
                this.ContextMenuStrip = this.contextMenuStripMain4Developer;
                trayNotifyIcon.ContextMenuStrip = this.contextMenuStripMain4Developer;
            }
        }

        /// <summary>
        /// Hides the form at load so only the tray icon is visible and nothing appears in the
        /// taskbar.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            Visible = false;
            Hide();

            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            //Icon löschen damit das Icon im WinDown 8 Dabb weg ist!
            if (trayNotifyIcon != null)
            {
                trayNotifyIcon.Visible = false;
                trayNotifyIcon.Dispose();
                // Clearing the field makes a second FormClosed skip the disposal.
                trayNotifyIcon = null;
            }
        }

        private void startOPCServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                server.start();
            }
            catch (Exception ex)
            {
                Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        private void stopOPCServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                server.stop();
            }
            catch (Exception ex)
            {
                Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each call catches and logs its own exceptions, so a failed stop still lets the start
        /// run; start() then does nothing if the server still counts as started.
        /// </summary>
        private void restartOPCServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            stopOPCServerToolStripMenuItem_Click(sender, e);
            startOPCServerToolStripMenuItem_Click(sender, e);
        }

        private void startSimulationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                server.startSimulation();
            }
            catch (Exception ex)
            {
                Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        private void stopSimulationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            server.stopSimulation();
        }

        private void deleteAllPlantsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            server.deleteAllPlants();
        }

        /// <summary>
        /// Closing raises FormClosed, which removes the tray icon.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
