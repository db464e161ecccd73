/*
 * Shows the result of an application update check in a small dialog. Loading the form starts a
 * background worker that reads version data from the stored URL, turns it into a message and, when
 * a download is offered, builds a link label; both results are kept in fields. The completion
 * handler then copies the message into the label and adds the link label to the flow panel. The
 * visible controls are therefore only updated after the work has finished. Closing the form
 * requests cancellation of the worker.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace TelraVia
{
    public partial class CheckForUpdateDlg : Form
    {
        #region Constructor

        /// <summary>
        /// Stores the URL and current version that the background worker reads later; both are set
        /// before the form can load and start that worker.
        /// </summary>
        public CheckForUpdateDlg(string versionInfoXmlUrl, Version currentVersion)
        {
            this.m_VersionInfoXmlUrl = versionInfoXmlUrl;
            this.m_CurrentVersion = currentVersion;
            InitializeComponent();
        }
        #endregion

        #region Private Methods

        private void OnLoad(object sender, EventArgs e)
        {
            // The read starts on Load rather than in the constructor, so the dialog is already
            // showing "checking for updates..." while the network request runs off the UI thread.
            this.m_CheckForUpdatesAsyncWorker.RunWorkerAsync();
        }

        private void OnDownloadUrlLinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The address comes from LinkData of the first link, which the worker sets to the
                // download URL; a null or non-string value fails the check below.
                string url = this.m_DownloadUrlLinkLabel.Links[0].LinkData as string;
                Uri uri;
                // Only absolute http or https addresses are opened; a relative "setup.exe" or an
                // ftp address produces the warning instead of starting a process.
                if (url == null ||
                    !Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show("The download link is not a valid web address.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Process.Start with a URI string lets the shell open it with the default handler
                // for its scheme.
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                // Any failure while opening the link is shown as a warning instead of escaping the
                // event handler.
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes its results only to m_Message and m_DownloadUrlLinkLabel; the completion handler
        /// reads them once this method has returned.
        /// </summary>
        private void OnCheckForUpdatesAsyncWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            ApplicationVersionInfo versionInfo = VersionChecker.ReadApplicationVersionInfo(m_VersionInfoXmlUrl);
            // A non-null ErrorMessage takes priority, so a partly parsed result is reported only
            // through its message.
            if (versionInfo.ErrorMessage != null)
            {
                m_Message = versionInfo.ErrorMessage;
            }
            else
            {
                // If any of the four required fields is missing, there is no usable version data,
                // even though no error was set.
                if (versionInfo.ProductName == null ||
                    versionInfo.LatestVersion == null ||
                    versionInfo.DownloadUrl == null ||
                    versionInfo.ReleaseDate == null)
                {
                    m_Message = "Version information not found on the web servers.";
                }
                else
                {
                    // A non-empty direct installer URL wins over the version comparison, so this
                    // link is offered even when LatestVersion is not newer than the current
                    // version.
                    if (!string.IsNullOrEmpty(versionInfo.FenlarioDirectInstallerUrl))
                    {
                        m_Message = "A Fenlario Direct upgrade is available for " + versionInfo.ProductName + ". ";
                        m_Message += "\r\n\r\nGo to this URL to start the download Fenlario Direct setup)\r\n\r\n";
                        m_DownloadUrlLinkLabel = new LinkLabel();
                        m_DownloadUrlLinkLabel.AutoSize = true;
                        m_DownloadUrlLinkLabel.Text = versionInfo.DownloadUrl;
                        // The URL is also stored as LinkData so the click handler reads it from
                        // the first link rather than from the label text.
                        m_DownloadUrlLinkLabel.Links[0].LinkData = versionInfo.DownloadUrl;
                        m_DownloadUrlLinkLabel.Margin = new Padding(3, 6, 3, 3);
                        m_DownloadUrlLinkLabel.LinkClicked += OnDownloadUrlLinkLabelLinkClicked;
                    }
                    else if (versionInfo.LatestVersion.CompareTo(m_CurrentVersion) <= 0)
                    {
                        // Reached when LatestVersion is equal to or older than the current
                        // version; latest 2.1 against a current 2.1 or 2.3 gives this message and
                        // no link.
                        m_Message = "This is the latest version of " + versionInfo.ProductName + ".";
                    }
                    else
                    {
                        // Newer case, such as latest 2.4 against current 2.3: the message lists
                        // the version and release date and ends with a line break and tab ahead of
                        // the link label that is added later.
                        m_Message = "A newer version of " + versionInfo.ProductName + " is available:\r\n" +
                            "Version: " + versionInfo.LatestVersion.ToString() + "\r\n" +
                            "Release date: " + versionInfo.ReleaseDate +
                            "\r\n\r\nGo to this URL to download the latest version:\r\n	";
                        m_DownloadUrlLinkLabel = new LinkLabel();
                        m_DownloadUrlLinkLabel.AutoSize = true;
                        m_DownloadUrlLinkLabel.Text = versionInfo.DownloadUrl;
                        m_DownloadUrlLinkLabel.Links[0].LinkData = versionInfo.DownloadUrl;
                        m_DownloadUrlLinkLabel.Margin = new Padding(3, 6, 3, 3);
                        m_DownloadUrlLinkLabel.LinkClicked += OnDownloadUrlLinkLabelLinkClicked;
                    }
                }
            }
        }

        private void OnCheckForUpdatesAsyncWorkerWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // m_Message stays null if DoWork ended with an exception, and in that case the label
            // keeps its initial text.
            if (m_Message != null)
            {
                m_ThankYouLabel.Text = m_Message;
            }
            if (m_DownloadUrlLinkLabel != null)
            {
                // The link label goes below the message label in the top-down flow panel, and only
                // when a download is offered.
                m_FlowLayoutPanel.Controls.Add(m_DownloadUrlLinkLabel);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Requests cancellation of the worker whenever the dialog closes, whatever the reason
            // for closing.
            this.m_CheckForUpdatesAsyncWorker.CancelAsync();
        }

        #endregion
    }
}
