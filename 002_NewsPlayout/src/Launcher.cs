/*
 * The program's start and its services to the windows: where the install folder and its data
 * live, the desktop settings (one plain key=value file under data), the address of the web app,
 * HTTP reads, the error log and the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NewsPlayout
{
    static class Launcher
    {
        static readonly object settingsLock = new object();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            KeepAwake(GetSetting("keep_awake", "1") == "1");
            Application.Run(new MainForm());
        }

        /// <summary>The install folder: the folder of NewsPlayout.exe.</summary>
        public static string Root { get; internal set; } = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
        public static string DataDir { get { return Path.Combine(Root, "data"); } }
        public static string BackupDir { get { return Path.Combine(DataDir, "backups"); } }
        static string SettingsFile { get { return Path.Combine(DataDir, "settings.ini"); } }

        // ---------- desktop settings ----------

        static Dictionary<string, string> ReadSettings()
        {
            var all = new Dictionary<string, string>();
            if (File.Exists(SettingsFile))
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) all[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            return all;
        }

        public static string GetSetting(string key, string def)
        {
            lock (settingsLock)
            {
                string v;
                return ReadSettings().TryGetValue(key, out v) ? v : def;
            }
        }

        public static void SetSetting(string key, string value)
        {
            lock (settingsLock)
            {
                var all = ReadSettings();
                all[key] = value;
                Directory.CreateDirectory(DataDir);
                var lines = new List<string>();
                foreach (var kv in all) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(SettingsFile, lines);
            }
        }

        /// <summary>The provider's central server, or "" to run the web app on this PC.</summary>
        public static string CentralUrl { get { return GetSetting("central_url", ""); } }
        public static string AppBase { get { return CentralUrl != "" ? CentralUrl.TrimEnd('/') + "/" : "http://127.0.0.1:" + WebPort + "/"; } }
        public static bool LanEnabled { get { return GetSetting("lan", "0") == "1"; } }

        // ---------- helpers for the windows ----------

        /// <summary>The body of a GET; throws on a failed connection, a time-out or an HTTP error.</summary>
        public static string HttpGet(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
        }

        public static void Log(Exception ex)
        {
            try
            {
                string dir = Path.Combine(DataDir, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "desktop-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss") + "  " + ex + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>Windows' own ID of this installation, else the computer's name.</summary>
        public static string MachineId
        {
            get
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = k == null ? null : k.GetValue("MachineGuid") as string;
                    return (guid ?? Environment.MachineName).ToUpperInvariant();
                }
            }
        }

        public static void OpenBrowser(string route)
        {
            try { ShellOpen(AppBase + route); } catch (Exception ex) { Log(ex); }
        }

        /// <summary>The control room in the default browser, for a PC without the WebView2 runtime.</summary>
        public static void OpenAppWindow(int port)
        {
            try { ShellOpen("http://127.0.0.1:" + port + "/"); } catch (Exception ex) { Log(ex); }
        }

        /// <summary>Opens a web address or document as Windows' shell does. Mono's shell start never reaches
        /// xdg-open by itself, so there xdg-open is asked by name.</summary>
        public static void ShellOpen(string target)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) { Process.Start(target); return; }
            using (var p = Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new FileNotFoundException(target);
            }
        }

        // ---------- Windows integration ----------

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>The current user's Windows Run entry for NewsPlayout.exe.</summary>
        public static bool AutoStart
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("NewsPlayout") != null;
            }
            set
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) k.SetValue("NewsPlayout", "\"" + Path.Combine(Root, "NewsPlayout.exe") + "\"");
                    else k.DeleteValue("NewsPlayout", false);
                }
            }
        }

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint flags);

        const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;

        /// <summary>Keeps the PC and the display from sleeping, or lets them sleep again; holds for the calling (UI) thread.</summary>
        public static void KeepAwake(bool on)
        {
            SetThreadExecutionState(on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
        }

        // ---------- servers ----------

        public const int DbPort = 3399, WebPort = 8899;
        static Process db, web;

        static string Tool(string dir, string exe) { return Path.Combine(Root, dir, "bin", exe); }

        static Process Spawn(string exe, string args, string password, bool input = false)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe), RedirectStandardInput = input };
            if (password != null) psi.EnvironmentVariables["MYSQL_PWD"] = password;
            return Process.Start(psi);
        }

        /// <summary>Runs a bundled tool to its end, fed with input when given; throws when it fails.</summary>
        static void RunTool(string exe, string args, string password, Stream input = null)
        {
            using (var p = Spawn(exe, args, password, input != null))
            {
                if (input != null) { input.CopyTo(p.StandardInput.BaseStream); p.StandardInput.Close(); }
                if (!p.WaitForExit(120000)) { p.Kill(); throw new Exception(Path.GetFileName(exe) + " did not finish."); }
                if (p.ExitCode != 0) throw new Exception(Path.GetFileName(exe) + " failed (exit code " + p.ExitCode + ").");
            }
        }

        /// <summary>Waits until something listens on the port of this PC; throws after the time-out.</summary>
        static void WaitForPort(int port, Process p, int timeoutMs)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { }
                if (p.HasExited || DateTime.Now > until) throw new Exception("The server on port " + port + " did not start.");
                System.Threading.Thread.Sleep(250);
            }
        }

        static string DbPassword { get { return File.ReadAllText(Path.Combine(DataDir, "db.secret")).Trim(); } }

        /// <summary>
        /// Starts MariaDB on 127.0.0.1:3399 and the web server on 8899, each waited for. The first run
        /// makes data\db.secret (a random root password), the database's data folder and the app's database.
        /// </summary>
        public static void StartServers()
        {
            string dbData = Path.Combine(DataDir, "mysql");
            bool first = !Directory.Exists(dbData);
            if (first)
            {
                Directory.CreateDirectory(DataDir);
                var bytes = new byte[18];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(bytes);
                File.WriteAllText(Path.Combine(DataDir, "db.secret"), Convert.ToBase64String(bytes).Replace('+', 'A').Replace('/', 'B'));
                try { RunTool(Tool("mariadb", "mysql_install_db.exe"), "--datadir=\"" + dbData + "\" --password=" + DbPassword + " --port=" + DbPort, null); }
                catch { try { Directory.Delete(dbData, true); } catch { } throw; }
            }
            db = Spawn(Tool("mariadb", "mysqld.exe"), "--datadir=\"" + dbData + "\" --port=" + DbPort + " --bind-address=127.0.0.1", null);
            WaitForPort(DbPort, db, 60000);
            if (first) RunTool(Tool("mariadb", "mysql.exe"), "-h127.0.0.1 -P" + DbPort + " -uroot -e \"CREATE DATABASE IF NOT EXISTS " + Database + "\"", DbPassword);
            StartWeb();
        }

        /// <summary>The web app's database.</summary>
        const string Database = "newsplayout";

        static void StartWeb()
        {
            web = Spawn(Tool("apache", "httpd.exe"), "-C \"Listen " + (LanEnabled ? "" : "127.0.0.1:") + WebPort + "\"", null);
            WaitForPort(WebPort, web, 30000);
        }

        /// <summary>mysqladmin shutdown, as the installer does it, and the end of the web server's process.</summary>
        public static void StopServers()
        {
            StopWeb();
            if (db != null)
            {
                try
                {
                    RunTool(Tool("mariadb", "mysqladmin.exe"), "-h127.0.0.1 -P" + DbPort + " -uroot shutdown", DbPassword);
                    if (!db.WaitForExit(30000)) db.Kill();
                }
                catch (Exception ex) { Log(ex); try { db.Kill(); } catch { } }
                db = null;
            }
        }

        /// <summary>Restarts the web server with the current lan setting; throws when it does not come back.</summary>
        public static void RestartWeb()
        {
            StopWeb();
            StartWeb();
        }

        static void StopWeb()
        {
            if (web != null) { try { web.Kill(); web.WaitForExit(10000); } catch { } web = null; }
        }

        /// <summary>This PC's IPv4 addresses on networks that are up, loopback left out.</summary>
        public static string[] LanAddresses()
        {
            var found = new List<string>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    foreach (var a in ni.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) found.Add(a.Address.ToString());
            return found.ToArray();
        }

        // ---------- backups ----------

        const string DumpEntry = "database.sql", SettingsEntry = "settings.ini", KeyEntry = "app_secret.php";
        static string KeyFile { get { return Path.Combine(Root, "app", "app_secret.php"); } }

        /// <summary>One zip: a dump of the app's database, the desktop settings and the app's key. Throws on a failure.</summary>
        public static void Backup(string file)
        {
            string dump = Path.GetTempFileName();
            try
            {
                RunTool(Tool("mariadb", "mysqldump.exe"), "-h127.0.0.1 -P" + DbPort + " -uroot --single-transaction --add-drop-database --databases " + Database + " --result-file=\"" + dump + "\"", DbPassword);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                File.Delete(file);
                using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(dump, DumpEntry);
                    lock (settingsLock) if (File.Exists(SettingsFile)) zip.CreateEntryFromFile(SettingsFile, SettingsEntry);
                    if (File.Exists(KeyFile)) zip.CreateEntryFromFile(KeyFile, KeyEntry);
                }
            }
            finally { File.Delete(dump); }
        }

        /// <summary>
        /// A safety backup of the current data into BackupDir, then the database, settings and key of the
        /// backup put back. A zip without a database dump throws before anything is replaced.
        /// </summary>
        public static void Restore(string file)
        {
            using (var zip = ZipFile.OpenRead(file))
            {
                var dump = zip.GetEntry(DumpEntry);
                if (dump == null) throw new Exception(Path.GetFileName(file) + " is not a backup of BrariVio News Playout.");
                Backup(Path.Combine(BackupDir, "Before-Restore-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".zip"));
                using (var sql = dump.Open()) RunTool(Tool("mariadb", "mysql.exe"), "-h127.0.0.1 -P" + DbPort + " -uroot", DbPassword, sql);
                var settings = zip.GetEntry(SettingsEntry);
                if (settings != null) lock (settingsLock) settings.ExtractToFile(SettingsFile, true);
                var key = zip.GetEntry(KeyEntry);
                if (key != null) key.ExtractToFile(KeyFile, true);
            }
        }

        /// <summary>The name of the daily backups, the only zips that CopyToCloud prunes.</summary>
        const string DailyBackupPrefix = "NewsPlayout-Backup-";

        /// <summary>When backup_copy_dir is set: the file copied there (unless it is there already), and only the newest 7 daily backup zips kept there.</summary>
        public static void CopyToCloud(string file)
        {
            string dir = GetSetting("backup_copy_dir", "");
            if (dir == "") return;
            string copy = Path.Combine(dir, Path.GetFileName(file));
            if (!string.Equals(Path.GetFullPath(copy), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)) File.Copy(file, copy, true);
            var zips = new DirectoryInfo(dir).GetFiles(DailyBackupPrefix + "*.zip");
            Array.Sort(zips, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = 7; i < zips.Length; i++) zips[i].Delete();
        }

        /// <summary>Today's backup into BackupDir, then CopyToCloud; nothing when today's backup is there already.</summary>
        public static void DailyBackup()
        {
            string file = Path.Combine(BackupDir, DailyBackupPrefix + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
            if (File.Exists(file)) return;
            Backup(file);
            CopyToCloud(file);
        }
    }
}
