using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

static class Program {
    // ACL for the ProgramData folder: only SYSTEM and administrators may write there.
    // Because this program runs as administrator, any files it uses here (including
    // downloaded updates) must sit in a protected folder, otherwise any normal user
    // could tamper with them before an update is applied.
    static void SecureFolder(string path) {
        var sidAdmin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var sidUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        // 1) make the administrators group the owner first
        var own = new DirectorySecurity();
        own.SetOwner(sidAdmin);
        Directory.SetAccessControl(path, own);
        // 2) ACL: administrators + SYSTEM full control, ordinary users may only read and
        //    execute; inherited rules are dropped
        var sec = new DirectorySecurity();
        // true turns off inheritance from ProgramData, and false drops the inherited rules instead
        // of copying them. Only the three rules below remain.
        sec.SetAccessRuleProtection(true, false);
        // With these flags the rules also apply to files and subfolders, such as app and update.
        var flags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        sec.AddAccessRule(new FileSystemAccessRule(sidAdmin, FileSystemRights.FullControl, flags, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(sidSystem, FileSystemRights.FullControl, flags, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(sidUsers, FileSystemRights.ReadAndExecute, flags, PropagationFlags.None, AccessControlType.Allow));
        Directory.SetAccessControl(path, sec);
    }

    static string Sha256File(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path)) {
            byte[] h = sha.ComputeHash(fs);
            // This gives 64 lowercase hex characters with no dashes. For example, the bytes 0A-FF
            // become "0aff".
            return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
        }
    }

    static Version Norm(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build)); }

    [STAThread]
    static int Main(string[] args) {
        try {
            bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);

            if (!elevated) {
                var p = new ProcessStartInfo(Application.ExecutablePath);
                p.UseShellExecute = true;
                p.Verb = "runas";
                try { Process.Start(p); }
                catch (System.ComponentModel.Win32Exception) {
                    MessageBox.Show("Evtario Boost needs administrator rights to optimize Windows.\n\n" +
                        "Start it again and click \"Yes\".", "Evtario Boost",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // The non-elevated instance always exits with 0, whether the elevated copy started
                // or the prompt was declined.
                return 0;
            }

            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvtarioBoost");
            Directory.CreateDirectory(dataDir);
            // The folder is secured before anything is written into it, so the payload inherits
            // the restricted ACL.
            SecureFolder(dataDir);
            string appDir = Path.Combine(dataDir, "app");
            Directory.CreateDirectory(appDir);
            string script = Path.Combine(appDir, "EvtarioBoost.ps1");

            string[] payload = { "EvtarioBoost.ps1", "PresentMon.exe", "PresentMon-LICENSE.txt" };
            foreach (string name in payload) {
                string dest = Path.Combine(appDir, name);
                try {
                    using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                        if (src == null) continue;
                        // File.Create truncates any existing copy, so each run rewrites the
                        // payload from the embedded resources.
                        using (FileStream fs = File.Create(dest)) src.CopyTo(fs);
                    }
                } catch (IOException) {
                    // a running helper could lock its own file; only the main script is required
                    if (name == "EvtarioBoost.ps1") throw;
                }
            }

            // Use a previously downloaded update, if there is one
            string toRun = script;
            // Any failure while reading or hashing the update, such as a locked file or a bad
            // format, falls back to the bundled script rather than aborting.
            try {
                string pend = Path.Combine(dataDir, "update", "EvtarioBoost.ps1");
                string meta = Path.Combine(dataDir, "update", "info.txt");
                if (File.Exists(pend) && File.Exists(meta)) {
                    string[] m = File.ReadAllLines(meta);
                    Version pv;
                    Version cur = Norm(Assembly.GetExecutingAssembly().GetName().Version);
                    // info.txt line 1 holds the version and line 2 the SHA-256 hex of the pending
                    // script. The update is used only if it is strictly newer than this executable
                    // and the hash matches, ignoring case. Extra lines are ignored.
                    if (m.Length >= 2 && Version.TryParse(m[0].Trim(), out pv) && Norm(pv) > cur &&
                        string.Equals(Sha256File(pend), m[1].Trim(), StringComparison.OrdinalIgnoreCase)) {
                        toRun = pend;
                    }
                }
            } catch { toRun = script; }

            // Prefer 64 bit PowerShell; System32 under a 32 bit process on a 64 bit
            // system is redirected to the 32 bit folder, so use Sysnative there.
            string sys = Environment.SystemDirectory;
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative");
            string psExe = Path.Combine(sys, "WindowsPowerShell", "v1.0", "powershell.exe");
            // The paths are quoted because ProgramData and the launcher path may contain spaces.
            var si = new ProcessStartInfo(psExe,
                "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + toRun +
                "\" -NoElevate -LauncherPath \"" + Application.ExecutablePath + "\"");
            // CreateNoWindow only takes effect when UseShellExecute is false.
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.WorkingDirectory = appDir;
            // The launcher does not wait for PowerShell. It returns as soon as the process starts.
            Process.Start(si);
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Evtario Boost could not start:\n\n" + ex.Message, "Evtario Boost",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
