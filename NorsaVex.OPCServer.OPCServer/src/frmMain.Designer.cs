namespace NorsaVex.OPCServer.OPCServer
{
    partial class frmMain
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.contextMenuStripMain4Developer = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.startServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopOPCServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartOPCServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startSimulationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopSimulationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteAllPlantsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.trayNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStripMainNormal = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.startOPCServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopOPCServerToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.restartOPCServerToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripMain4Developer.SuspendLayout();
            this.contextMenuStripMainNormal.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStripMain4Developer
            // 
            this.contextMenuStripMain4Developer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startServerToolStripMenuItem,
            this.stopOPCServerToolStripMenuItem,
            this.restartOPCServerToolStripMenuItem,
            this.startSimulationToolStripMenuItem,
            this.stopSimulationToolStripMenuItem,
            this.deleteAllPlantsToolStripMenuItem,
            this.exitToolStripMenuItem1});
            this.contextMenuStripMain4Developer.Name = "contextMenuStripMain";
            this.contextMenuStripMain4Developer.Size = new System.Drawing.Size(172, 158);
            // 
            // startServerToolStripMenuItem
            // 
            this.startServerToolStripMenuItem.Name = "startServerToolStripMenuItem";
            this.startServerToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.startServerToolStripMenuItem.Text = "Start OPC server";
            this.startServerToolStripMenuItem.Click += new System.EventHandler(this.startOPCServerToolStripMenuItem_Click);
            // 
            // stopOPCServerToolStripMenuItem
            // 
            this.stopOPCServerToolStripMenuItem.Name = "stopOPCServerToolStripMenuItem";
            this.stopOPCServerToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.stopOPCServerToolStripMenuItem.Text = "Stop OPC server";
            this.stopOPCServerToolStripMenuItem.Click += new System.EventHandler(this.stopOPCServerToolStripMenuItem_Click);
            // 
            // restartOPCServerToolStripMenuItem
            // 
            this.restartOPCServerToolStripMenuItem.Name = "restartOPCServerToolStripMenuItem";
            this.restartOPCServerToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.restartOPCServerToolStripMenuItem.Text = "Restart OPC server";
            this.restartOPCServerToolStripMenuItem.Click += new System.EventHandler(this.restartOPCServerToolStripMenuItem_Click);
            // 
            // startSimulationToolStripMenuItem
            // 
            this.startSimulationToolStripMenuItem.Name = "startSimulationToolStripMenuItem";
            this.startSimulationToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.startSimulationToolStripMenuItem.Text = "Start simulation";
            this.startSimulationToolStripMenuItem.Click += new System.EventHandler(this.startSimulationToolStripMenuItem_Click);
            // 
            // stopSimulationToolStripMenuItem
            // 
            this.stopSimulationToolStripMenuItem.Name = "stopSimulationToolStripMenuItem";
            this.stopSimulationToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.stopSimulationToolStripMenuItem.Text = "Stop simulation";
            this.stopSimulationToolStripMenuItem.Click += new System.EventHandler(this.stopSimulationToolStripMenuItem_Click);
            // 
            // deleteAllPlantsToolStripMenuItem
            // 
            this.deleteAllPlantsToolStripMenuItem.Name = "deleteAllPlantsToolStripMenuItem";
            this.deleteAllPlantsToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.deleteAllPlantsToolStripMenuItem.Text = "Delete all plants";
            this.deleteAllPlantsToolStripMenuItem.Click += new System.EventHandler(this.deleteAllPlantsToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem1
            // 
            this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
            this.exitToolStripMenuItem1.Size = new System.Drawing.Size(171, 22);
            this.exitToolStripMenuItem1.Text = "Exit";
            this.exitToolStripMenuItem1.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // trayNotifyIcon
            // 
            this.trayNotifyIcon.ContextMenuStrip = this.contextMenuStripMainNormal;
            this.trayNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("trayNotifyIcon.Icon")));
            this.trayNotifyIcon.Text = "Torvodor & Zenremex Vibro Compass 6000 OPC UA Server";
            this.trayNotifyIcon.Visible = true;
            // 
            // contextMenuStripMainNormal
            // 
            this.contextMenuStripMainNormal.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startOPCServerToolStripMenuItem,
            this.stopOPCServerToolStripMenuItem1,
            this.restartOPCServerToolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.contextMenuStripMainNormal.Name = "contextMenuStripMainNormal";
            this.contextMenuStripMainNormal.Size = new System.Drawing.Size(172, 92);
            // 
            // startOPCServerToolStripMenuItem
            // 
            this.startOPCServerToolStripMenuItem.Name = "startOPCServerToolStripMenuItem";
            this.startOPCServerToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.startOPCServerToolStripMenuItem.Text = "Start OPC server";
            this.startOPCServerToolStripMenuItem.Click += new System.EventHandler(this.startOPCServerToolStripMenuItem_Click);
            // 
            // stopOPCServerToolStripMenuItem1
            // 
            this.stopOPCServerToolStripMenuItem1.Name = "stopOPCServerToolStripMenuItem1";
            this.stopOPCServerToolStripMenuItem1.Size = new System.Drawing.Size(171, 22);
            this.stopOPCServerToolStripMenuItem1.Text = "Stop OPC server";
            this.stopOPCServerToolStripMenuItem1.Click += new System.EventHandler(this.stopOPCServerToolStripMenuItem_Click);
            // 
            // restartOPCServerToolStripMenuItem1
            // 
            this.restartOPCServerToolStripMenuItem1.Name = "restartOPCServerToolStripMenuItem1";
            this.restartOPCServerToolStripMenuItem1.Size = new System.Drawing.Size(171, 22);
            this.restartOPCServerToolStripMenuItem1.Text = "Restart OPC server";
            this.restartOPCServerToolStripMenuItem1.Click += new System.EventHandler(this.restartOPCServerToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(463, 253);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "Torvodor & Zenremex Vibro Compass 6000 OPC UA Server";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.contextMenuStripMain4Developer.ResumeLayout(false);
            this.contextMenuStripMainNormal.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ContextMenuStrip contextMenuStripMain4Developer;
        private System.Windows.Forms.ToolStripMenuItem startServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopOPCServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restartOPCServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startSimulationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopSimulationToolStripMenuItem;
        private System.Windows.Forms.NotifyIcon trayNotifyIcon;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripMainNormal;
        private System.Windows.Forms.ToolStripMenuItem startOPCServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopOPCServerToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem restartOPCServerToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteAllPlantsToolStripMenuItem;
    }
}
