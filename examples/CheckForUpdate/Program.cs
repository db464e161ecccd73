/*
 * Exercises the update check from the console. It asks VersionChecker about an application version
 * file and, when four arguments are given, a firmware file, and prints both answers with the
 * latest version and any error. It then shows CheckForUpdateDlg modally and prints its title and
 * every label. With --close, a timer closes the dialog once its first label leaves its initial
 * text.
 */
using System;
using System.Windows.Forms;
using TelraVia;

// Example caller of 022: shows CheckForUpdateDlg for an application version file and prints
// VersionChecker's answers.
// Usage: CheckForUpdate <app-version-url> <current-version> [<firmware-version-url> <current-firmware>] [--close]
// --close shuts the dialog once its check has finished (for runs without a user, e.g. under xvfb).
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // --close is removed before counting, so it may appear anywhere among the arguments.
        bool close = Array.IndexOf(args, "--close") >= 0;
        args = Array.FindAll(args, a => a != "--close");
        if (args.Length != 2 && args.Length != 4)
        {
            Console.Error.WriteLine("usage: CheckForUpdate <app-version-url> <current-version> [<firmware-version-url> <current-firmware>] [--close]");
            // Exit code 2 for wrong usage; 0 after a full run.
            return 2;
        }

        bool isDirectUpgrade;
        Version current = new Version(args[1]);
        bool newApp = VersionChecker.IsNewApplicationVersionAvailable(args[0], current, out isDirectUpgrade);
        // Read again separately, because the availability call returns only flags, not
        // LatestVersion or ErrorMessage.
        ApplicationVersionInfo app = VersionChecker.ReadApplicationVersionInfo(args[0]);
        Console.WriteLine("application: new version available: {0}, direct upgrade: {1}, latest: {2}, error: {3}",
            newApp, isDirectUpgrade, app.LatestVersion, app.ErrorMessage ?? "none");

        if (args.Length == 4)
        {
            bool announce;
            bool newFw = VersionChecker.IsNewFirmwareVersionAvailable(args[2], new Version(args[3]), out announce);
            FirmwareVersionInfo fw = VersionChecker.ReadFirmwareVersionInfo(args[2]);
            Console.WriteLine("firmware: new version available: {0}, announce: {1}, latest: {2}, error: {3}",
                newFw, announce, fw.LatestVersion, fw.ErrorMessage ?? "none");
        }

        using (CheckForUpdateDlg dlg = new CheckForUpdateDlg(args[0], current))
        {
            if (close)
            {
                // The dialog's label leaves its first text when the check has finished.
                Timer timer = new Timer { Interval = 200 };
                // Checks every 200 ms. The timer is stopped before Close so no further tick acts
                // on the closed dialog.
                timer.Tick += (s, e) => { if (FirstLabel(dlg).Text != "checking for updates...") { timer.Stop(); dlg.Close(); } };
                // Polling starts only once the dialog is shown.
                dlg.Shown += (s, e) => timer.Start();
            }
            dlg.ShowDialog();
            Console.WriteLine("dialog \"{0}\":", dlg.Text);
            PrintLabels(dlg);
        }
        return 0;
    }

    static Label FirstLabel(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            // Depth-first: returns the first direct Label of a control, else the first label found
            // inside its children in order.
            Label found = c as Label ?? FirstLabel(c);
            if (found != null) return found;
        }
        return null;
    }

    static void PrintLabels(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            // LinkLabel derives from Label, so it is told apart inside this test; multi-line text
            // is indented under its entry.
            if (c is Label) Console.WriteLine("  {0}: {1}", c is LinkLabel ? "link" : "label", c.Text.Replace("\r\n", "\n  "));
            // Recurses into every control, labels included.
            PrintLabels(c);
        }
    }
}
