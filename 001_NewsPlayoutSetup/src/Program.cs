/*
 * Installs the app either through a three-page wizard or unattended, and hands the /uninstall
 * switch to the uninstaller. Both install paths share Install, which stops the local database
 * server and any processes running from the target folder, extracts the embedded zip into it, then
 * creates shortcuts, copies this executable in as the uninstaller and writes a per-user uninstall
 * registry entry. The wizard runs Install on a worker thread and sends progress and the final page
 * back through BeginInvoke. The silent path runs it on the calling thread, shows no window, and
 * reads the outcome from silentOk. NoRegister must be set before Install runs, and makes it stop
 * after extraction.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NewsPlayoutSetup
{
    static class Program
    {
        /// <summary>
        /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment, and
        /// Shortcut creates a COM shell object on this same thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the first argument is checked, which matches the UninstallString written by
            // Install, where /uninstall is the sole argument.
            if (args.Length > 0 && args[0] == "/uninstall")
            {
                Uninstaller.Run();
                return;
            }
            // /S may appear in any position, and a /S run never reaches the wizard because
            // Environment.Exit ends the process below.
            if (Array.IndexOf(args, "/S") >= 0)
            {
                // Silent install (unattended): /S [/D=path] [/NOREG]
                string dir = Paths.InstallDir;
                // When several /D= arguments are given, the last one wins, and everything after
                // the three-character prefix is the path, so "/D=C:\Apps\NP" gives C:\Apps\NP.
                foreach (string a in args)
                    if (a.StartsWith("/D=")) dir = a.Substring(3);
                // This is a static field because it is set before the form exists and is read
                // inside Install.
                SetupForm.NoRegister = Array.IndexOf(args, "/NOREG") >= 0;
                // The form is constructed but never shown, and the exit code is 0 only when
                // SilentInstall reports success, otherwise 1.
                Environment.Exit(new SetupForm().SilentInstall(dir) ? 0 : 1);
            }
            Application.Run(new SetupForm());
        }
    }

    class SetupForm : Form
    {
        // ---------------- UI ----------------
        static readonly Color Navy = Color.FromArgb(11, 31, 68);
        static readonly Color Navy2 = Color.FromArgb(18, 41, 90);
        static readonly Color Blue = Color.FromArgb(29, 78, 216);
        static readonly Color Muted = Color.FromArgb(100, 116, 139);
        static readonly Color Line = Color.FromArgb(227, 232, 241);
        static readonly Color Text1 = Color.FromArgb(15, 27, 51);

        /// <summary>
        /// All three pages share one position to the right of the side panel, and ShowPage keeps
        /// exactly one of them visible.
        /// </summary>
        Panel page1, page2, page3;
        TextBox pathBox;
        ProgressBar bar;
        Label progressLabel;
        CheckBox launchBox, desktopBox, agreeBox;
        Button nextBtn, cancelBtn;
        /// <summary>
        /// The current page number drives both the button state in ShowPage and the step marker
        /// drawn by the side panel.
        /// </summary>
        int page = 1;

        public SetupForm()
        {
            this.Text = "BrariVio Setup";
            ClientSize = new Size(640, 440);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Left panel (brand)
            Panel side = new Panel { Dock = DockStyle.Left, Width = 210 };
            // The whole side panel is redrawn on every paint, and the current step is read from
            // page, so code that changes the page must invalidate Controls[0] to move the marker.
            side.Paint += delegate(object sender, PaintEventArgs e)
            {
                var g = e.Graphics; var r = ((Control)sender).ClientRectangle;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(r, Navy, Navy2, 90f)) g.FillRectangle(br, r);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                var logo = Brand.Logo;
                // The logo is scaled to a width of 174 pixels and keeps its aspect ratio, so a
                // 400×100 image is drawn at 174×43.
                if (logo != null) g.DrawImage(logo, 18, 34, 174, (int)(174.0 * logo.Height / logo.Width));
                using (var f = new Font("Segoe UI Semibold", 15f)) g.DrawString("News\nPlayout", f, Brushes.White, 26, 108);
                using (var f2 = new Font("Segoe UI", 9f))
                using (var sb = new SolidBrush(Color.FromArgb(159, 177, 212)))
                {
                    g.DrawString("Broadcast Graphics\n& Playout Suite", f2, sb, 28, 172);
                    string[] steps = { "Welcome", "Install", "Finish" };
                    for (int i = 0; i < 3; i++)
                    {
                        // Step i is marked current when page equals i + 1, so page 2 highlights
                        // "Install".
                        bool cur = page == i + 1;
                        using (var f3 = new Font("Segoe UI", 9.5f, cur ? FontStyle.Bold : FontStyle.Regular))
                            g.DrawString((cur ? "●  " : "○  ") + steps[i], f3, cur ? Brushes.White : sb, 28, 260 + i * 28);
                    }
                }
            };
            // The side panel is added first, so it stays at Controls[0], which NextClicked and
            // Install invalidate after a page change.
            Controls.Add(side);

            // Page 1: welcome
            page1 = NewPage();
            page1.Controls.Add(H1("Welcome to BrariVio"));
            page1.Controls.Add(Para("This wizard installs BrariVio Playout, the broadcast graphics & playout suite, on your computer.\n\nIncludes the control room, encrypted output engine and local database. Your 7-day free trial starts on first launch.", 64, 110));

            page1.Controls.Add(new Label { Text = "Install location", Left = 0, Top = 196, AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Text1 });
            pathBox = new TextBox { Left = 0, Top = 220, Width = 300, Text = Paths.InstallDir, Font = new Font("Segoe UI", 9.5f) };
            Button browse = new Button { Text = "Browse...", Left = 308, Top = 218, Width = 82, Height = 28, FlatStyle = FlatStyle.System };
            browse.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                    if (f.ShowDialog(this) == DialogResult.OK) pathBox.Text = Path.Combine(f.SelectedPath, "NewsPlayout");
            };
            page1.Controls.Add(pathBox); page1.Controls.Add(browse);

            desktopBox = new CheckBox { Text = "Create a desktop shortcut", Left = 0, Top = 262, AutoSize = true, Checked = true };
            agreeBox = new CheckBox { Text = "I accept the license terms (licensed per installation)", Left = 0, Top = 288, AutoSize = true, Checked = true };
            page1.Controls.Add(desktopBox); page1.Controls.Add(agreeBox);
            page1.Controls.Add(Para("Requires Windows 10/11 64-bit · about 450 MB disk space", 310, 20, Muted, 8.5f));

            // Page 2: installing
            page2 = NewPage();
            page2.Controls.Add(H1("Installing..."));
            progressLabel = new Label { Left = 0, Top = 120, Width = 390, Height = 20, ForeColor = Muted, Text = "Preparing..." };
            bar = new ProgressBar { Left = 0, Top = 146, Width = 390, Height = 18, Style = ProgressBarStyle.Continuous };
            page2.Controls.Add(progressLabel); page2.Controls.Add(bar);

            // Page 3: done
            page3 = NewPage();
            page3.Controls.Add(H1("Installation complete"));
            page3.Controls.Add(Para("BrariVio is installed.\n\nDefault login: admin / admin. You will be asked to set a strong password on first sign-in.\n\nTo activate a license, open License in the control room and send your Installation ID to your vendor.", 64, 150));
            launchBox = new CheckBox { Text = "Launch BrariVio now", Left = 0, Top = 236, AutoSize = true, Checked = true, Font = new Font("Segoe UI Semibold", 9.5f) };
            page3.Controls.Add(launchBox);

            // Buttons
            nextBtn = new Button { Text = "Install", Left = 444, Top = 392, Width = 88, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f) };
            nextBtn.FlatAppearance.BorderSize = 0;
            cancelBtn = new Button { Text = "Cancel", Left = 540, Top = 392, Width = 84, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Text1 };
            cancelBtn.FlatAppearance.BorderColor = Line;
            nextBtn.Click += NextClicked;
            cancelBtn.Click += delegate { Close(); };
            Controls.Add(nextBtn); Controls.Add(cancelBtn);
            Label sep = new Label { Left = 210, Top = 376, Width = 430, Height = 1, BackColor = Line };
            Controls.Add(sep);

            // Every page is created hidden, and this call shows the first page and sets the
            // matching button text.
            ShowPage(1);
        }

        Panel NewPage()
        {
            // Each page is added after the side panel, so the side panel keeps index 0 in
            // Controls.
            Panel p = new Panel { Left = 234, Top = 24, Width = 390, Height = 340, Visible = false };
            Controls.Add(p);
            return p;
        }
        Label H1(string t) { return new Label { Text = t, Left = 0, Top = 16, AutoSize = true, Font = new Font("Segoe UI Semibold", 16f), ForeColor = Text1 }; }
        Label Para(string t, int top, int h) { return Para(t, top, h, Muted, 9.5f); }
        Label Para(string t, int top, int h, Color c, float size) { return new Label { Text = t, Left = 0, Top = top, Width = 390, Height = h, ForeColor = c, Font = new Font("Segoe UI", size) }; }

        void ShowPage(int n)
        {
            page = n;
            page1.Visible = n == 1; page2.Visible = n == 2; page3.Visible = n == 3;
            // On page 2 the button shows "..." and the next line disables it, so Install cannot be
            // started a second time while it is running.
            nextBtn.Text = (n == 3) ? "Finish" : (n == 1 ? "Install" : "...");
            nextBtn.Enabled = (n != 2);
            // Cancel is offered only before installing, and after that the only way forward is the
            // Finish button.
            cancelBtn.Visible = (n == 1);
        }

        void NextClicked(object sender, EventArgs e)
        {
            if (page == 1)
            {
                if (!agreeBox.Checked) { MessageBox.Show(this, "Please accept the license terms.", Text); return; }
                ShowPage(2); Controls[0].Invalidate();
                // The folder and checkbox values are read here on the UI thread, and the worker
                // receives them as captured copies, so it never touches the controls.
                string dir = pathBox.Text.Trim();
                bool desktop = desktopBox.Checked;
                // The worker is a background thread, so closing the form does not keep the process
                // alive while it runs.
                new System.Threading.Thread(delegate() { Install(dir, desktop); }) { IsBackground = true }.Start();
            }
            else if (page == 3)
            {
                if (launchBox.Checked)
                {
                    // The path comes from the same text box that supplied the install folder, and
                    // the working directory is that folder.
                    Process.Start(new ProcessStartInfo(Path.Combine(pathBox.Text.Trim(), "NewsPlayout.exe")) { WorkingDirectory = pathBox.Text.Trim() });
                }
                Close();
            }
        }

        /// <summary>
        /// silent suppresses all UI work, and silentOk becomes true only on the two successful
        /// exits of Install.
        /// </summary>
        bool silent, silentOk;
        public static bool NoRegister;

        public bool SilentInstall(string dir)
        {
            silent = true;
            // The call runs synchronously, and when an exception is caught inside Install,
            // silentOk stays false.
            Install(dir, false);
            return silentOk;
        }

        void Report(int pct, string msg)
        {
            // In silent mode the form has no window handle, so BeginInvoke cannot be used.
            if (silent) return;
            BeginInvoke(new Action(delegate
            {
                // The value is clamped because ProgressBar.Value throws outside its default range
                // of 0 to 100.
                bar.Value = Math.Max(0, Math.Min(100, pct));
                progressLabel.Text = msg;
            }));
        }

        void Install(string dir, bool desktopShortcut)
        {
            try
            {
                string full = Path.GetFullPath(dir);
                // The database server is asked to shut down before the forced kills below, which
                // then handle only what is still running.
                StopDatabaseCleanly(full);
                foreach (string name in new[] { "NewsPlayout", "httpd", "mysqld", "ffmpeg" })
                    foreach (Process p in Process.GetProcessesByName(name))
                        try { if (name == "NewsPlayout" || p.MainModule.FileName.StartsWith(full, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } } catch { }
                // windowless background cmd's and ffmpeg processes block deletes
                KillLoops(full);
                // The short pause gives killed processes time to release their file handles before
                // extraction starts.
                System.Threading.Thread.Sleep(800);
                Directory.CreateDirectory(dir);
                Report(2, "Extracting files...");
                // The payload is the embedded manifest resource "payload.zip". When that resource
                // is absent, the null stream makes ZipArchive throw, and the error reaches the
                // catch below.
                using (Stream ms = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    int total = z.Entries.Count, done = 0;
                    // The trailing separator stops the prefix test from also matching a sibling
                    // folder such as NewsPlayout2; one typed at the end of the folder is dropped
                    // first, so the prefix never ends in two.
                    string baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in z.Entries)
                    {
                        done++;
                        string norm = entry.FullName.Replace('\\', '/');
                        // A directory entry either ends in a slash or has an empty Name.
                        bool isDir = norm.EndsWith("/") || entry.Name.Length == 0;
                        // GetFullPath collapses any ".." segments, so the prefix test below sees
                        // the real destination.
                        string target = Path.GetFullPath(Path.Combine(dir, norm.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)));
                        // For example, an entry named "../x.dll" resolves outside baseDir and is
                        // skipped. Appending a separator to target lets an entry that resolves to
                        // baseDir itself pass the test.
                        if (!(target + Path.DirectorySeparatorChar).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                        if (isDir) { Directory.CreateDirectory(target); continue; }
                        // This file is skipped only when it already exists, so a first install
                        // still writes it.
                        if (norm.EndsWith("app_secret.php", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) continue; // keep per-install secret on update
                        // Parent folders are created explicitly because the archive may contain no
                        // separate entries for them.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        ExtractWithRetry(entry, target, full);
                        // Progress is reported every 25 entries and mapped into the range 2 to 92,
                        // so 50 of 200 entries gives 2 + 22 = 24.
                        if (done % 25 == 0) Report(2 + (done * 90 / total), "Installing " + entry.FullName);
                    }
                }
                // With NoRegister set, no shortcuts, uninstaller or registry entry are created.
                if (NoRegister) { silentOk = true; return; }

                Report(94, "Creating shortcuts...");
                string exe = Path.Combine(dir, "NewsPlayout.exe");
                // The Programs folder is the current user's Start Menu programs folder.
                string startLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BrariVio.lnk");
                Shortcut(startLnk, exe, dir);
                if (desktopShortcut)
                    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BrariVio.lnk"), exe, dir);

                Report(97, "Registering...");
                string self = Path.Combine(dir, "uninstall.exe");
                // The running setup executable is copied in as uninstall.exe, overwriting any
                // existing copy, and Main sends its /uninstall argument to Uninstaller.Run.
                File.Copy(Application.ExecutablePath, self, true);
                // The entry lives under the current user's hive, matching the per-user install
                // folder, and Uninstaller.Run reads InstallLocation back from it.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey))
                {
                    k.SetValue("DisplayName", "BrariVio Playout");
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("Publisher", "BrariVio");
                    k.SetValue("DisplayVersion", "1.0.0");
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("UninstallString", "\"" + self + "\" /uninstall");
                    // By the Windows uninstall-entry convention, NoModify and NoRepair set to 1
                    // hide the Modify and Repair options for this entry.
                    k.SetValue("NoModify", 1);
                    k.SetValue("NoRepair", 1);
                }
                Report(100, "Done");

                if (silent) { silentOk = true; return; }

                // The page switch has to run on the UI thread because this code runs on the worker
                // thread.
                BeginInvoke(new Action(delegate { ShowPage(3); Controls[0].Invalidate(); }));
            }
            catch (Exception ex)
            {
                if (silent)
                {
                    // A silent failure is written to a log in the temp folder, and silentOk stays
                    // false, so Main exits with 1.
                    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "NewsPlayoutSetup.log"), ex.ToString()); } catch { }
                    return;
                }
                // The wizard was closed while installing: no window is left to tell or to invoke on.
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(delegate
                {
                    MessageBox.Show(this, "Installation failed:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning to page 1 lets the user change the path and try again.
                    ShowPage(1);
                }));
            }
        }

        /// <summary>
        /// Shuts down the database server only when the admin tool and the stored password file
        /// both exist and a server running from this folder is found. It waits up to 20 seconds for
        /// the shutdown command, then polls every 500 ms for up to 15 seconds. Every error is
        /// swallowed, and any server still running is left to the kill loop in Install.
        /// </summary>
        static void StopDatabaseCleanly(string dir)
        {
            // Ask MariaDB to shut down and wait for mysqld to exit before files are replaced.
            try
            {
                string maAdmin = Path.Combine(dir, "mariadb", "bin", "mysqladmin.exe");
                string secretFile = Path.Combine(dir, "data", "db.secret");
                if (!File.Exists(maAdmin) || !File.Exists(secretFile)) return;
                bool running = false;
                foreach (Process p in Process.GetProcessesByName("mysqld"))
                    try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) running = true; } catch { }
                if (!running) return;
                string pw = File.ReadAllText(secretFile).Trim();
                var psi = new ProcessStartInfo(maAdmin, "-h127.0.0.1 -P3399 -uroot shutdown")
                {
                    UseShellExecute = false, CreateNoWindow = true
                };
                // The client reads the password from the MYSQL_PWD environment variable, which
                // keeps it out of the command line.
                psi.EnvironmentVariables["MYSQL_PWD"] = pw;
                using (var sp = Process.Start(psi)) sp.WaitForExit(20000);
                for (int i = 0; i < 30; i++)
                {
                    bool again = false;
                    foreach (Process p in Process.GetProcessesByName("mysqld"))
                        try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) again = true; } catch { }
                    if (!again) return;
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch { }
        }

        static void KillLoops(string dir)
        {
            try
            {
                // Uses a WMI query because it exposes each process's command line, which Process
                // does not.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process WHERE Name='cmd.exe' OR Name='ffmpeg.exe'"))
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        // A command line or path that cannot be read becomes an empty string, so
                        // it never matches.
                        string cl = o["CommandLine"] as string ?? "";
                        string exe = o["ExecutablePath"] as string ?? "";
                        // A cmd or ffmpeg process is killed when its command line mentions the
                        // install folder or its executable lies under it. Any error, including WMI
                        // being unavailable, is swallowed by the outer catch.
                        if (cl.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0 || exe.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                            try { Process.GetProcessById(Convert.ToInt32(o["ProcessId"])).Kill(); } catch { }
                    }
            }
            catch { }
        }

        static void ExtractWithRetry(ZipArchiveEntry entry, string target, string dir)
        {
            // files may be held by background cmd's or ffmpeg; free them and retry
            for (int attempt = 1; ; attempt++)
            {
                try { entry.ExtractToFile(target, true); return; }
                catch (IOException)
                {
                    if (attempt >= 6) throw;
                    KillLoops(dir);
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        public static void Shortcut(string lnk, string target, string workDir)
        {
            // Uses the WScript.Shell COM object through late binding, so no interop assembly is
            // needed. Save writes the .lnk file, replacing any file already at that path.
            Type t;
            try { t = Type.GetTypeFromProgID("WScript.Shell"); }
            catch (NotImplementedException) { t = Type.GetType("NewsPlayoutSetup.WScriptShell"); } // no COM: the stand-in
            object sh = Activator.CreateInstance(t);
            object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { workDir });
            // The ",0" suffix selects the first icon resource in the target executable.
            st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target + ",0" });
            st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { "BrariVio - News Playout Software" });
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
        }
    }
}
