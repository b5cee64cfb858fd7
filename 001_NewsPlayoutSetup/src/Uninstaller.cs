/*
 * Removes an installation, taking its folder from the registered InstallLocation or falling back
 * to the default path. After the user chooses to keep data, remove everything, or cancel, it kills
 * the app's processes running from that folder and deletes the runtime folders. It deletes the
 * whole folder only when everything is to be removed, then deletes the shortcuts and the registry
 * entry. Each failure is swallowed, so the run always ends with the final message unless the user
 * cancels.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NewsPlayoutSetup
{
    static class Uninstaller
    {
        public static void Run()
        {
            string dir = null;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.UninstallKey))
                if (k != null) dir = k.GetValue("InstallLocation") as string;
            if (dir == null) dir = Paths.InstallDir;

            var ask = MessageBox.Show(
                "Uninstall BrariVio?\n\nClick YES to remove the program but KEEP your data (database, media, license).\nClick NO to remove everything.\nClick CANCEL to abort.",
                "BrariVio", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (ask == DialogResult.Cancel) return;

            foreach (string name in new[] { "NewsPlayout", "httpd", "mysqld" })
                foreach (Process p in Process.GetProcessesByName(name))
                    try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) p.Kill(); } catch { }
            System.Threading.Thread.Sleep(1500);

            // These runtime folders are deleted in both the keep and the remove case, and
            // everything else stays when the user keeps their data.
            foreach (string rel in new[] { "apache", "php", "mariadb", @"app\system", @"app\assets" })
                try { Directory.Delete(Path.Combine(dir, rel), true); } catch { }
            if (ask == DialogResult.No) try { Directory.Delete(dir, true); } catch { }

            try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BrariVio.lnk")); } catch { }
            try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BrariVio.lnk")); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey); } catch { }

            MessageBox.Show("BrariVio was removed." + (ask == DialogResult.Yes ? "\nYour data was kept in:\n" + dir : ""), "BrariVio");
        }
    }
}
