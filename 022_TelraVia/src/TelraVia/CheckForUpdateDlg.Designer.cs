namespace TelraVia
{
    partial class CheckForUpdateDlg
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_OKButton = new System.Windows.Forms.Button();
            this.m_ThankYouLabel = new System.Windows.Forms.Label();
            this.m_FlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.m_CheckForUpdatesAsyncWorker = new System.ComponentModel.BackgroundWorker();
            this.m_FlowLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_OKButton
            // 
            this.m_OKButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.m_OKButton.AutoSize = true;
            this.m_OKButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_OKButton.Location = new System.Drawing.Point(91, 60);
            this.m_OKButton.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.m_OKButton.Name = "m_OKButton";
            this.m_OKButton.Size = new System.Drawing.Size(75, 23);
            this.m_OKButton.TabIndex = 0;
            this.m_OKButton.Text = "OK";
            this.m_OKButton.UseVisualStyleBackColor = true;
            // 
            // m_ThankYouLabel
            // 
            this.m_ThankYouLabel.AutoSize = true;
            this.m_ThankYouLabel.Location = new System.Drawing.Point(3, 0);
            this.m_ThankYouLabel.Name = "m_ThankYouLabel";
            this.m_ThankYouLabel.Size = new System.Drawing.Size(117, 13);
            this.m_ThankYouLabel.TabIndex = 1;
            this.m_ThankYouLabel.Text = "checking for updates...";
            // 
            // m_FlowLayoutPanel
            // 
            this.m_FlowLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.m_FlowLayoutPanel.AutoSize = true;
            this.m_FlowLayoutPanel.Controls.Add(this.m_ThankYouLabel);
            this.m_FlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.m_FlowLayoutPanel.Location = new System.Drawing.Point(12, 12);
            this.m_FlowLayoutPanel.Name = "m_FlowLayoutPanel";
            this.m_FlowLayoutPanel.Size = new System.Drawing.Size(232, 37);
            this.m_FlowLayoutPanel.TabIndex = 2;
            // 
            // m_CheckForUpdatesAsyncWorker
            // 
            this.m_CheckForUpdatesAsyncWorker.WorkerSupportsCancellation = true;
            this.m_CheckForUpdatesAsyncWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnCheckForUpdatesAsyncWorkerDoWork);
            this.m_CheckForUpdatesAsyncWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnCheckForUpdatesAsyncWorkerWorkerCompleted);
            // 
            // CheckForUpdateDlg
            // 
            this.AcceptButton = this.m_OKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.m_OKButton;
            this.ClientSize = new System.Drawing.Size(256, 91);
            this.Controls.Add(this.m_FlowLayoutPanel);
            this.Controls.Add(this.m_OKButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CheckForUpdateDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Check for updates";
            this.Load += new System.EventHandler(this.OnLoad);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.m_FlowLayoutPanel.ResumeLayout(false);
            this.m_FlowLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button m_OKButton;
        private System.Windows.Forms.Label m_ThankYouLabel;
        private System.Windows.Forms.FlowLayoutPanel m_FlowLayoutPanel;
        private System.Windows.Forms.LinkLabel m_DownloadUrlLinkLabel;
        private string m_VersionInfoXmlUrl;
        private System.Version m_CurrentVersion;
        private string m_Message;
        private System.ComponentModel.BackgroundWorker m_CheckForUpdatesAsyncWorker;
    }
}
