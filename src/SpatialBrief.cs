using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

/// <summary>
/// Spatial Brief Studio launcher.
///
/// Finds Microsoft Edge on this machine and opens the presentation in an
/// app window, maximized, so it reads as a native app instead of a browser
/// page. Edge is a core part of Windows, so it is not bundled.
/// </summary>
static class SpatialBrief
{
    const string Name = "Spatial Brief Studio";

    // Open maximized; handed straight through to Edge.
    const string WindowArgs = "--start-maximized";

    [STAThread]
    static void Main()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string index = Path.Combine(here, "app", "index.html");
        if (!File.Exists(index))
        {
            MessageBox.Show("The presentation files are missing:\n" + index,
                            Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string edge = FindEdge();
        if (edge == null)
        {
            MessageBox.Show("Microsoft Edge is needed to show the presentation but wasn't found.",
                            Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string uri = new Uri(index).AbsoluteUri;
        // Append this machine's fingerprint to the address when one is available.
        string machine = MachineCode();
        if (machine != null) uri += "#m=" + machine;

        // A dedicated --user-data-dir gives this app its own Edge profile,
        // independent of whatever browser session the user has going, so it
        // opens reliably rather than handing off to an already-running Edge.
        string profile = Path.Combine(here, "profile");

        // The address and profile path are quoted because the install folder may contain spaces.
        string args = "--app=\"" + uri + "\" " + WindowArgs +
                      " --user-data-dir=\"" + profile + "\""
                      + " --no-first-run --no-default-browser-check --disable-sync"
                      + " --hide-crash-restore-bubble"
                      + " --disable-features=Translate,msEdgeSidebarV2,EdgeCollections,msUndersideButton"
                      + " --allow-file-access-from-files"
                      + " --autoplay-policy=no-user-gesture-required"
                      + " --force_high_performance_gpu";
        try
        {
            var psi = new ProcessStartInfo(edge, args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = here;
            // The launcher does not wait on Edge and exits once it has started.
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't start the presentation.\n\n" + ex.Message,
                            Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// This machine's fingerprint: a hash of the Windows MachineGuid, which
    /// Windows Setup writes under HKLM\SOFTWARE\Microsoft\Cryptography
    /// (SHA-256, lowercase hex). Returns null when no value can be read.
    /// </summary>
    static string MachineCode()
    {
        try
        {
            string mg = null;
            // Check both registry views; the first non-empty value wins.
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var view in views)
            {
                // An explicit view lets a 32-bit process read the 64-bit hive. On 32-bit Windows
                // both views resolve to the same keys.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    mg = crypto == null ? null : crypto.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(mg)) break;
            }

            // An empty MachineGuid is unusable because every machine with this
            // problem would land on the same hash.
            if (string.IsNullOrEmpty(mg)) return null;

            using (var sha = SHA256.Create())
            {
                // The fixed prefix and the trim and lowercase make one GUID always hash the same
                // regardless of case or stray spaces. The result is 32 bytes, shown as 64 hex
                // characters.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("sb-machine-v1:" + mg.Trim().ToLowerInvariant()));
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }
        catch { return null; }
    }

    static string FindEdge()
    {
        // The App Paths registration is how Windows resolves this name, and it
        // works wherever Edge actually lives, including installs outside
        // Program Files.
        RegistryKey[] hives = { Registry.CurrentUser, Registry.LocalMachine };
        foreach (var hive in hives)
        {
            using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
            {
                // A null name reads the key's default value, which holds the full executable path.
                string p = key == null ? null : key.GetValue(null) as string;
                // A registration can outlive the install it points to, so the file must exist.
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
        }
        // Fallback for installs without the registration.
        string[] roots = { "ProgramFiles(x86)", "ProgramFiles", "LOCALAPPDATA" };
        foreach (var r in roots)
        {
            string b = Environment.GetEnvironmentVariable(r);
            // ProgramFiles(x86) is unset on 32-bit Windows.
            if (string.IsNullOrEmpty(b)) continue;
            string p = Path.Combine(b, @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }
}
