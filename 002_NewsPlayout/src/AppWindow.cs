/*
 * Builds the desktop control-room window as a Windows Forms form wrapped around a WebView2 that
 * shows pages served under Launcher.AppBase. The main instance adds menus, a tool bar, a status
 * bar and a right-hand dock holding two more WebView2 views; other instances are bare
 * program-output or pop-up windows. All views share one lazily created WebView2 environment, and
 * the static outputs list lets recording and the output commands find open output windows. Control
 * runs from the constructor to Init, which awaits Ready to attach the browser core and wire its
 * events, then navigates. After each completed navigation UpdateChrome refreshes tool-button
 * checks, status labels and the dock, but only in the main window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NewsPlayout
{
    /// <summary>A playout window with the application's own menus, tool bar, keyboard shortcuts and working page settings
    /// (zoom level is remembered).</summary>
    class AppWindow : Form
    {
        /// <summary>
        /// Shared by every window and both dock views. It is created on the first Env call with one
        /// user-data folder, so all of them use the same browser profile.
        /// </summary>
        static CoreWebView2Environment env;
        /// <summary>
        /// Cached result of the runtime probe. It stays null until Available is first read and then
        /// keeps that value for the life of the process.
        /// </summary>
        static bool? available;
        /// <summary>
        /// Output windows opened by OpenOutput, oldest first. The list is static so every window's
        /// handlers see the same one. ToggleRecording records the last entry, and each window
        /// removes itself when it closes.
        /// </summary>
        static readonly List<AppWindow> outputs = new List<AppWindow>();
        /// <summary>
        /// Selects the full control-room window or a bare window. The chrome, dock, zoom
        /// persistence, the on-air refresh timer and the F2/F3 keys apply only when this is true.
        /// </summary>
        readonly bool isMain;
        /// <summary>
        /// Fills the form. BuildChrome later brings it to the front so that it docks last and takes
        /// whatever space the strips and the dock leave.
        /// </summary>
        readonly WebView2 web = new WebView2();
        MenuStrip menu;
        ToolStrip tools;
        StatusStrip status;
        /// <summary>
        /// Created only in BuildChrome, so these stay null in output windows. RunJob checks stPage
        /// for null before writing to it.
        /// </summary>
        ToolStripStatusLabel stServer, stAir, stUser, stClock, stPage;
        /// <summary>
        /// Saved when full screen is entered and put back when it is left. fullScreen also keeps
        /// the tool bar and the dock hidden in UpdateChrome and UpdateDock.
        /// </summary>
        FormWindowState prevState;
        FormBorderStyle prevBorder;
        bool fullScreen;
        Panel dock;                 // right-hand monitoring & quick on-air panel (main window only)
        WebView2 preview, quick;
        /// <summary>
        /// Set once the dock views have started loading, so UpdateDock sets them up only once. It
        /// is reset if setup throws, so the next signed-in page retries. OnNavigationCompleted
        /// reloads the quick panel only while this is true.
        /// </summary>
        bool dockLoaded;
        /// <summary>
        /// Kept so ToggleRecording can switch its caption between the start and stop wording.
        /// </summary>
        ToolStripMenuItem recItem;
        /// <summary>recItem's caption while nothing is being recorded.</summary>
        const string StartRecordingText = "Start Recording Program Output";

        /// <summary>
        /// Prefix of every in-app route. Go appends routes such as "onair" to it, and the
        /// navigation handlers compare addresses against it, ignoring case, to tell the app's own
        /// pages from outside links.
        /// </summary>
        string Base { get { return Launcher.AppBase; } }

        /// <summary>True when the Microsoft Edge WebView2 runtime is installed on this PC.</summary>
        public static bool Available
        {
            get
            {
                // A thrown exception counts as not installed, and so does an empty version string.
                if (available == null)
                {
                    try { available = !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
                    catch { available = false; }
                }
                return available.Value;
            }
        }

        /// <summary>
        /// url may be null. OnNewWindow passes null and hands the page in itself, so Init is
        /// skipped and the browser core is never navigated here.
        /// </summary>
        public AppWindow(string url, bool main)
        {
            isMain = main;
            Text = main ? "BrariVio - News Playout" : "BrariVio - Program Output";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = main ? Color.FromArgb(30, 32, 35) : Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            Size = main ? new Size(1440, 900) : new Size(1280, 760);
            MinimumSize = new Size(1024, 640);
            if (main) WindowState = FormWindowState.Maximized;
            else MinimizeBox = false;
            // Lets OnKeyDown see keys before the focused child control does.
            KeyPreview = true;
            Font = new Font("Segoe UI", 9F);

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = main ? Color.FromArgb(30, 32, 35) : Color.Black;
            // Keys caught by the browser are forwarded to the same handler, so the window
            // shortcuts still work while the page has focus.
            web.KeyDown += (s, e) => OnKeyDown(e);
            Controls.Add(web);

            // The chrome is built before Init starts because the navigation handlers wired in
            // Ready update these strips and the dock in the main window.
            if (main) BuildChrome();
            if (url != null) Init(url);
        }

        // ---------- chrome (menus, tool bar, status bar) ----------

        static readonly Color Slate = Color.FromArgb(34, 36, 40);
        static readonly Color SlateDark = Color.FromArgb(26, 28, 31);
        static readonly Color SlatePanel = Color.FromArgb(38, 41, 45);
        static readonly Color IconColor = Color.FromArgb(201, 204, 209);

        void BuildChrome()
        {
            // One renderer is shared by the menu, the tool bar and the status bar. NavyColors
            // supplies its colour table.
            var renderer = new ToolStripProfessionalRenderer(new NavyColors()) { RoundedEdges = false };

            menu = new MenuStrip
            {
                Renderer = renderer,
                BackColor = SlateDark, ForeColor = Color.White,
                Padding = new Padding(6, 3, 0, 3),
                Font = new Font("Segoe UI", 9.5F),
            };
            // A null entry passed to Menu becomes a separator. Items given Keys.None only display
            // their shortcut text and register no key. Of those, F2, F3, F5 and F11 are handled in
            // OnKeyDown.
            menu.Items.Add(Menu("&File",
                Item("Control Room Home", "Ctrl+H", Keys.Control | Keys.H, (s, e) => Go("dashboard")),
                Item("Go to Page...", "Ctrl+K", Keys.None, (s, e) => Js("window.NP&&NP.quickOpen();")),
                Item("Open in Web Browser", null, Keys.None, (s, e) => Launcher.OpenBrowser("dashboard")),
                null,
                Item("My Account (username / password)", null, Keys.None, (s, e) => Go("profile/password")),
                Item("Sign Out", null, Keys.None, (s, e) => Js("var f=document.querySelector('form[action*=\"logout\"]'); if(f){f.submit();} else {location.href='" + Base + "login';}")),
                null,
                Item("Close Window (keeps running in tray)", "Alt+F4", Keys.None, (s, e) => Close())));
            menu.Items.Add(Menu("&Playout",
                Item("On-Air Control", "F2", Keys.None, (s, e) => Go("onair")),
                Item("Program Output Window", "F3", Keys.None, (s, e) => OpenOutput()),
                null,
                Item("Clear All Graphics", null, Keys.None, (s, e) => Js("if(window.NP){NP.post('onair/action',{what:'all',action:'clear'}).then(function(){location.reload();});}")),
                null,
                Item("Tickers", null, Keys.None, (s, e) => Go("tickers")),
                Item("Breaking News && Lower Thirds", null, Keys.None, (s, e) => Go("breaking")),
                Item("CG Graphics Designer", null, Keys.None, (s, e) => Go("graphics")),
                Item("Media Library && Live Streams", null, Keys.None, (s, e) => Go("media")),
                Item("Playlists && Schedule", null, Keys.None, (s, e) => Go("playlists")),
                Item("Channels, Output && RTMP Streaming", null, Keys.None, (s, e) => Go("channels")),
                Item("Automation (timed graphics)", null, Keys.None, (s, e) => Go("automation")),
                Item("As-Run Report", null, Keys.None, (s, e) => Go("reports")),
                null,
                recItem = (ToolStripMenuItem)Item(StartRecordingText, "Ctrl+R", Keys.Control | Keys.R, (s, e) => ToggleRecording()),
                Item("Open Recordings Folder", null, Keys.None, (s, e) => OpenFolder(Recorder.Folder))));
            menu.Items.Add(Menu("&View",
                Item("Full Screen", "F11", Keys.None, (s, e) => SetFullScreen(!fullScreen)),
                Item("Switch Light / Dark Theme", "Ctrl+Shift+L", Keys.Control | Keys.Shift | Keys.L, (s, e) => Js("window.NP&&NP.toggleTheme();")),
                Menu("Theme",
                    Item("Newsroom (default)", null, Keys.None, (s, e) => SetTheme("news")),
                    Item("Broadcast Grey", null, Keys.None, (s, e) => SetTheme("grey")),
                    Item("Dark Slate", null, Keys.None, (s, e) => SetTheme("dark")),
                    Item("Light", null, Keys.None, (s, e) => SetTheme("light")),
                    Item("Midnight Blue", null, Keys.None, (s, e) => SetTheme("blue")),
                    Item("Studio Black", null, Keys.None, (s, e) => SetTheme("black"))),
                Item("Reload", "F5", Keys.None, (s, e) => { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); }),
                null,
                Item("Zoom In", "Ctrl++", Keys.None, (s, e) => SetZoom(web.ZoomFactor + 0.1)),
                Item("Zoom Out", "Ctrl+-", Keys.None, (s, e) => SetZoom(web.ZoomFactor - 0.1)),
                Item("Actual Size", "Ctrl+0", Keys.None, (s, e) => SetZoom(1.0))));
            menu.Items.Add(Menu("&Tools",
                Item("Users && Roles", null, Keys.None, (s, e) => Go("users")),
                Item("Central Server...", null, Keys.None, (s, e) => AskCentralServer()),
                Item("Settings", null, Keys.None, (s, e) => Go("settings")),
                Item("Audit Log", null, Keys.None, (s, e) => Go("settings/audit")),
                Item("License && Registration", null, Keys.None, (s, e) => Go("license")),
                null,
                Item("Backup Data Now...", null, Keys.None, (s, e) => DoBackup()),
                Item("Restore from Backup...", null, Keys.None, (s, e) => DoRestore()),
                Item("Open Backups Folder", null, Keys.None, (s, e) => OpenFolder(Launcher.BackupDir)),
                null,
                Item("Copy Backups to Cloud Folder (Google Drive / OneDrive)...", null, Keys.None, (s, e) => ChooseCloudFolder()),
                null,
                Toggle("Phone / Tablet Control (same Wi-Fi)", Launcher.LanEnabled, on => SetLan(on)),
                Toggle("Start with Windows", Launcher.AutoStart, on => Launcher.AutoStart = on),
                Toggle("Keep PC Awake (no sleep while running)", Launcher.GetSetting("keep_awake", "1") == "1", on =>
                {
                    Launcher.SetSetting("keep_awake", on ? "1" : "0");
                    Launcher.KeepAwake(on);
                })));
            menu.Items.Add(Menu("&Help",
                Item("User Guide (PDF)", "F1", Keys.F1, (s, e) =>
                {
                    string pdf = Path.Combine(Launcher.Root, "app", "assets", "docs", "BrariVio-Playout-User-Guide.pdf");
                    try { Launcher.ShellOpen(pdf); }
                    catch { MessageBox.Show(this, "User guide not found:\n" + pdf, "Help"); }
                }),
                null,
                Item("Check for Updates...", null, Keys.None, (s, e) => MainForm.Instance.CheckForUpdates(this)),
                Item("Open Log Files Folder", null, Keys.None, (s, e) => OpenFolder(Path.Combine(Launcher.DataDir, "logs"))),
                Item("Keyboard Shortcuts", null, Keys.None, (s, e) => MessageBox.Show(this,
                    "Ctrl+K   Go to any page\nF2   On-Air Control\nF3   Program Output window\nF6-F10, Ctrl+1..9   Your on-air hotkeys\nCtrl+R   Start / stop recording\nF5   Reload\nF11  Full screen\nEsc Esc  (On-Air page) clear all graphics\nCtrl +/-  Zoom (remembered)\nCtrl+Shift+L  Light / Dark theme",
                    "Keyboard Shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Information)),
                Item("About BrariVio Playout", null, Keys.None, (s, e) => MessageBox.Show(this,
                    "BrariVio - News Playout Software\nVersion 1.9.0\nBroadcast graphics, tickers, breaking news, CG, playlists and RTMP multistreaming.\n\nRunning locally on " + Base +
                    (Launcher.MachineId != "" ? "\nMachine ID: " + Launcher.MachineId : ""),
                    "About", MessageBoxButtons.OK, MessageBoxIcon.Information))));
            // The recolouring runs after all top-level items are added. Every one of them came
            // from Menu, so the ToolStripMenuItem cast in the foreach holds.
            foreach (ToolStripMenuItem m in menu.Items)
                m.ForeColor = Color.White;

            tools = new ToolStrip
            {
                Renderer = renderer,
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Slate,
                Padding = new Padding(4, 4, 4, 4),
                ImageScalingSize = new Size(26, 26),
                Font = new Font("Segoe UI", 8.5F),
            };
            // Each button stores its route in Tag. UpdateChrome checks the button whose route
            // starts the current address.
            tools.Items.Add(Tool("Dashboard", "\uE80F", "dashboard", IconColor));
            tools.Items.Add(Tool("On-Air", "\uE7F4", "onair", Color.FromArgb(255, 99, 99)));
            tools.Items.Add(new ToolStripSeparator());
            tools.Items.Add(Tool("Tickers", "\uE8C4", "tickers", IconColor));
            tools.Items.Add(Tool("Breaking", "\uE945", "breaking", Color.FromArgb(255, 214, 64)));
            tools.Items.Add(Tool("CG Graphics", "\uE81E", "graphics", IconColor));
            tools.Items.Add(Tool("Media", "\uE8B9", "media", IconColor));
            tools.Items.Add(Tool("Playlists", "\uE8FD", "playlists", IconColor));
            tools.Items.Add(new ToolStripSeparator());
            tools.Items.Add(Tool("Channels", "\uE7F8", "channels", IconColor));
            // Passing a null route means Tool attaches no navigation and UpdateChrome never checks
            // this button. Its click is wired on the next line instead, as with the full-screen
            // button below.
            var outBtn = Tool("Program Output", "\uE714", null, Color.FromArgb(76, 194, 122));
            outBtn.Click += (s, e) => OpenOutput();
            tools.Items.Add(outBtn);
            tools.Items.Add(new ToolStripSeparator());
            tools.Items.Add(Tool("Users", "\uE716", "users", IconColor));
            tools.Items.Add(Tool("Settings", "\uE713", "settings", IconColor));
            var fsBtn = Tool("Full Screen", "\uE740", null, IconColor);
            fsBtn.Click += (s, e) => SetFullScreen(!fullScreen);
            // Right alignment with overflow disabled keeps this button at the far end, and
            // visible, even when the strip is too narrow for all the others.
            fsBtn.Alignment = ToolStripItemAlignment.Right;
            fsBtn.Overflow = ToolStripItemOverflow.Never;
            tools.Items.Add(fsBtn);

            status = new StatusStrip
            {
                Renderer = renderer,
                BackColor = SlateDark,
                SizingGrip = true,
                Font = new Font("Segoe UI", 9F),
            };
            // This text is set only here and is not changed anywhere else in this window.
            stServer = StatusLabel("●  Server running", Color.FromArgb(110, 231, 183));
            stAir = StatusLabel("", Color.White);
            stPage = StatusLabel("", Color.FromArgb(184, 184, 184));
            // Spring gives this label all the leftover width, which pushes the user and clock
            // labels to the right edge.
            stPage.Spring = true;
            stPage.TextAlign = ContentAlignment.MiddleLeft;
            stUser = StatusLabel("", Color.FromArgb(220, 220, 220));
            stClock = StatusLabel(DateTime.Now.ToString("HH:mm:ss"), Color.White);
            stClock.Font = new Font("Consolas", 10F, FontStyle.Bold);
            status.Items.AddRange(new ToolStripItem[] { stServer, stAir, stPage, stUser, stClock });
            // A Windows Forms timer raises Tick on the UI thread, so the label can be set directly
            // inside the handler.
            var clock = new Timer { Interval = 1000 };
            clock.Tick += (s, e) => stClock.Text = DateTime.Now.ToString("HH:mm:ss");
            clock.Start();

            // Right-hand panel: the live program monitor above the one-click on-air panel.
            dock = new Panel
            {
                Dock = DockStyle.Right, Width = 440, BackColor = SlatePanel, Visible = false,
                Padding = new Padding(1, 0, 0, 0)
            };
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Color.FromArgb(28, 28, 28),
                SplitterWidth = 4, FixedPanel = FixedPanel.Panel1
            };
            split.Panel1.BackColor = Color.Black;
            split.Panel2.BackColor = SlatePanel;
            preview = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            quick = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = SlatePanel };
            // Each view is added before its header. Docking runs from the last-added control
            // backward, so the Dock.Top header claims the top 26px first and the Fill view gets
            // the area below.
            split.Panel1.Controls.Add(preview);
            split.Panel1.Controls.Add(DockHeader("●  PROGRAM  ·  LIVE OUTPUT", Color.FromArgb(220, 38, 38)));
            split.Panel2.Controls.Add(quick);
            split.Panel2.Controls.Add(DockHeader("QUICK ON-AIR", Color.FromArgb(34, 36, 40)));
            dock.Controls.Add(split);
            // The monitor keeps a 16:9 picture below its 26px header.
            dock.SizeChanged += (s, e) => { try { split.SplitterDistance = (int)((dock.Width - 1) * 9.0 / 16.0) + 26; } catch { } };
            Controls.Add(dock);

            // Docking runs from the last-added control back to the first. The status bar takes the
            // bottom, the menu the top edge, the tool bar the band below it and the dock the right
            // side. web, brought to the front, docks last and fills what is left.
            Controls.Add(tools);
            Controls.Add(menu);
            Controls.Add(status);
            // Registers the menu as the form's main menu, so Alt and the & mnemonics reach it.
            MainMenuStrip = menu;
            web.BringToFront();
        }

        /// <summary>
        /// The 26px height is the same offset the splitter calculation adds above the 16:9 picture.
        /// </summary>
        static Label DockHeader(string text, Color back)
        {
            return new Label
            {
                Text = text, Dock = DockStyle.Top, Height = 26, BackColor = back, ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 8.75F), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0)
            };
        }

        /// <summary>
        /// Called from UpdateChrome with whether the current page is a page other than login. Every
        /// call updates the dock's visibility, but only the first signed-in call creates the two
        /// views. Any failure lands in its own catch, because an async void method has no caller to
        /// report to.
        /// </summary>
        async void UpdateDock(bool loggedIn)
        {
            if (dock == null) return;
            dock.Visible = loggedIn && !fullScreen;
            if (!loggedIn || dockLoaded) return;
            // Set before the first await so that an UpdateChrome call arriving during setup does
            // not start a second initialization.
            dockLoaded = true;
            try
            {
                // Uses the shared environment, so these pages have the same profile and stored
                // sign-in as the main view.
                var en = await Env();
                await preview.EnsureCoreWebView2Async(en);
                await quick.EnsureCoreWebView2Async(en);
                foreach (var v in new[] { preview, quick })
                {
                    v.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    v.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    // Adds the same desktop marker to the user agent that Ready adds for the main
                    // view.
                    v.CoreWebView2.Settings.UserAgent = v.CoreWebView2.Settings.UserAgent + " NewsPlayoutDesktop/1.9.0";
                }
                preview.CoreWebView2.IsMuted = true; // audio is played by the Program Output window
                preview.CoreWebView2.Navigate(Base + "dashboard/output?preview=1");
                quick.CoreWebView2.Navigate(Base + "onair/mini");
            }
            catch { dockLoaded = false; }
        }

        /// <summary>
        /// Null entries become separators, which is how callers split a menu into groups.
        /// </summary>
        static ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
        {
            var m = new ToolStripMenuItem(text);
            foreach (var it in items) m.DropDownItems.Add(it ?? new ToolStripSeparator());
            return m;
        }

        /// <summary>
        /// CheckOnClick flips Checked before Click runs, so apply receives the new state. If apply
        /// throws, the check mark is flipped back to its previous value and the exception message
        /// is shown.
        /// </summary>
        ToolStripItem Toggle(string text, bool initial, Action<bool> apply)
        {
            var item = new ToolStripMenuItem(text) { CheckOnClick = true, Checked = initial };
            item.Click += (s, e) =>
            {
                try { apply(item.Checked); }
                catch (Exception ex)
                {
                    item.Checked = !item.Checked;
                    MessageBox.Show(this, ex.Message, "BrariVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            return item;
        }

        /// <summary>
        /// If a recording is running, it stops it, resets the caption and shows the path that
        /// Recorder.Stop returned. Otherwise it records the newest output window, or opens one and
        /// returns without recording when none is available.
        /// </summary>
        void ToggleRecording()
        {
            if (Recorder.Running)
            {
                string saved = Recorder.Stop();
                recItem.Text = StartRecordingText;
                MessageBox.Show(this, "Recording saved:\n" + saved, "Recording", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Takes the last entry, which is the most recently opened output window.
            var target = outputs.Count > 0 ? outputs[outputs.Count - 1] : null;
            if (target == null || target.IsDisposed)
            {
                MessageBox.Show(this, "Open the Program Output window first (F3), place it where it is fully visible (best: full screen on a second monitor with F11), then start recording.", "Recording", MessageBoxButtons.OK, MessageBoxIcon.Information);
                OpenOutput();
                return;
            }
            try
            {
                Recorder.Start(target.web);
                // The caption then names the recording's file, so the same menu entry serves as
                // the stop command.
                recItem.Text = "Stop Recording (" + Path.GetFileName(Recorder.File) + ")";
            }
            catch (Exception ex) { Launcher.Log(ex); MessageBox.Show(this, "Could not start recording:\n" + ex.Message, "Recording", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Edits central_url in a modal dialog prefilled with the current value, with trailing
        /// slashes removed. A saved value restarts the program. Cancel or a rejected value leaves
        /// everything unchanged.
        /// </summary>
        void AskCentralServer()
        {
            using (var f = new Form { Text = "Central Server", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(520, 190), Font = new Font("Segoe UI", 9.5F) })
            {
                var info = new Label { Left = 14, Top = 12, Width = 492, Height = 58, Text = "Address of your provider's central server, for example https://newsplayout.example\r\nLeave empty to run the software on this PC (your own data and license)." };
                var box = new TextBox { Left = 14, Top = 74, Width = 492, Text = Launcher.CentralUrl.TrimEnd('/') };
                var ok = new Button { Text = "Save && restart", Left = 290, Top = 130, Width = 120, Height = 32, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 418, Top = 130, Width = 88, Height = 32, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { info, box, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                string v = box.Text.Trim();
                // An empty value is allowed. Anything else must be http or https with a host made
                // of letters, digits, dots and hyphens, an optional numeric port and a path of
                // plain characters. A value without the scheme fails, and so does one with a query
                // string or a space.
                if (v != "" && !System.Text.RegularExpressions.Regex.IsMatch(v, @"^https?://[A-Za-z0-9.\-]+(:\d+)?(/[A-Za-z0-9._\-/]*)?$"))
                {
                    MessageBox.Show(this, "Enter an address like https://newsplayout.example", "Central Server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Launcher.SetSetting("central_url", v);
                // restart this app so the new central server is connected to
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & start \"\" \"" + Application.ExecutablePath + "\"") { CreateNoWindow = true, UseShellExecute = false });
                MainForm.Instance.ExitNow();
            }
        }

        /// <summary>
        /// Stores the flag and calls Launcher.RestartWeb under a wait cursor. The finally restores
        /// the cursor even when the restart throws; the exception then reaches Toggle, which
        /// unticks the item and shows the message.
        /// </summary>
        void SetLan(bool on)
        {
            Launcher.SetSetting("lan", on ? "1" : "0");
            Cursor = Cursors.WaitCursor;
            try { Launcher.RestartWeb(); }
            finally { Cursor = Cursors.Default; }
            if (!on)
            {
                MessageBox.Show(this, "Phone / tablet control is off. The software is reachable only from this PC.", "Phone / Tablet Control", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var ips = Launcher.LanAddresses();
            string where = ips.Length == 0 ? "(no network connection found)"
                : string.Join("\n", Array.ConvertAll(ips, ip => "http://" + ip + ":" + Launcher.WebPort + "/onair/mini"));
            MessageBox.Show(this,
                "Phone / tablet control is ON.\n\nOn a phone or tablet connected to the SAME Wi-Fi / network, open:\n\n" + where +
                "\n\nSign in with your username and password. If Windows asks about the firewall, click \"Allow access\" (private networks).\n\nTurn this off when you do not need it.",
                "Phone / Tablet Control", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// OK stores the chosen folder. Cancel with a folder already set asks whether to clear it,
        /// and Cancel with nothing set does nothing. The current folder is preselected only if it
        /// still exists.
        /// </summary>
        void ChooseCloudFolder()
        {
            using (var dlg = new FolderBrowserDialog
            {
                Description = "Choose a folder that Google Drive, OneDrive or Dropbox keeps in sync (for example G:\\My Drive\\NewsPlayout Backups). Each daily backup is also copied there. Cancel = stop copying.",
                ShowNewFolderButton = true
            })
            {
                string cur = Launcher.GetSetting("backup_copy_dir", "");
                if (cur != "" && Directory.Exists(cur)) dlg.SelectedPath = cur;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Launcher.SetSetting("backup_copy_dir", dlg.SelectedPath);
                    MessageBox.Show(this, "Daily backups will also be copied to:\n" + dlg.SelectedPath + "\n\nThe newest 7 are kept there.", "Cloud backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (cur != "" && MessageBox.Show(this, "Stop copying backups to " + cur + "?", "Cloud backup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Launcher.SetSetting("backup_copy_dir", "");
                }
            }
        }

        /// <summary>
        /// Creates the folder first so Explorer can open it on first use. Any failure is ignored.
        /// </summary>
        void OpenFolder(string dir)
        {
            try { Directory.CreateDirectory(dir); System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); }
            catch { }
        }

        /// <summary>
        /// Runs job on a background thread so the window keeps responding. It then returns to the
        /// UI thread to restore the cursor and show either the done text or the error. after runs
        /// only on success. IsBackground stops this thread from keeping the process alive at exit.
        /// </summary>
        void RunJob(string doing, Action job, string done, Action after)
        {
            Cursor = Cursors.WaitCursor;
            UseWaitCursor = true;
            if (stPage != null) stPage.Text = doing;
            new System.Threading.Thread(() =>
            {
                Exception error = null;
                try { job(); }
                catch (Exception ex) { error = ex; Launcher.Log(ex); }
                // BeginInvoke is required because the message boxes and controls may only be
                // touched on the UI thread.
                BeginInvoke(new Action(() =>
                {
                    Cursor = Cursors.Default; UseWaitCursor = false;
                    if (error == null)
                    {
                        MessageBox.Show(this, done, "BrariVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        if (after != null) after();
                    }
                    else MessageBox.Show(this, error.Message, "BrariVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Runs after both success and failure. In the main window this replaces the
                    // "doing" text in stPage with the page title again.
                    UpdateChrome();
                }));
            }) { IsBackground = true }.Start();
        }

        void DoBackup()
        {
            using (var sf = new SaveFileDialog
            {
                Title = "Save backup",
                Filter = "Backup file (*.zip)|*.zip",
                FileName = "WelvoRa-Backup-" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            })
            {
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                string file = sf.FileName;
                // The upload runs only if Launcher.Backup returns normally. A throw from either
                // call skips the success text and shows the error instead.
                RunJob("Creating backup...", () => { Launcher.Backup(file); Launcher.CopyToCloud(file); }, "Backup saved:\n" + file +
                    "\n\nIt contains all settings, users, tickers, graphics, playlists and the license, plus the encryption key. Keep it in a safe place (USB drive / cloud). Video and image files in the Media Library are not included.", null);
            }
        }

        /// <summary>
        /// Asks for confirmation with No as the default button, so pressing Enter does not confirm.
        /// Only after a successful restore is the window sent to the login route.
        /// </summary>
        void DoRestore()
        {
            using (var of = new OpenFileDialog
            {
                Title = "Choose a backup to restore",
                Filter = "Backup file (*.zip)|*.zip",
                InitialDirectory = Launcher.BackupDir
            })
            {
                if (of.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this,
                    "Restore this backup?\n\n" + of.FileName + "\n\nAll current data (users, tickers, graphics, playlists, settings) will be REPLACED by the backup. A safety copy of the current data is saved first in the Backups folder.\n\nOn-air graphics may change. Everyone will be signed out.",
                    "Restore backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                string file = of.FileName;
                RunJob("Restoring backup...", () => Launcher.Restore(file), "Backup restored. Please sign in again.", () => Go("login"));
            }
        }

        /// <summary>
        /// ShortcutKeys is set only for a real key, so ShortcutKeyDisplayString can label keys that
        /// are handled elsewhere without registering them here.
        /// </summary>
        static ToolStripItem Item(string text, string shortcutText, Keys keys, EventHandler onClick)
        {
            var m = new ToolStripMenuItem(text, null, onClick);
            if (keys != Keys.None) m.ShortcutKeys = keys;
            if (shortcutText != null) m.ShortcutKeyDisplayString = shortcutText;
            return m;
        }

        /// <summary>
        /// All buttons are 58px high and at least 72px wide, or wider for a long caption: a caption
        /// measuring 100px gives 114. A non-null route makes the button navigate with Go.
        /// </summary>
        ToolStripButton Tool(string text, string glyph, string route, Color color)
        {
            var b = new ToolStripButton(text, Glyph(glyph, color))
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                TextImageRelation = TextImageRelation.ImageAboveText,
                ForeColor = Color.FromArgb(235, 235, 235),
                AutoSize = false, Width = Math.Max(72, TextRenderer.MeasureText(text, new Font("Segoe UI", 8.5F)).Width + 14), Height = 58,
                ToolTipText = text, Tag = route
            };
            if (route != null) b.Click += (s, e) => Go(route);
            return b;
        }

        static ToolStripStatusLabel StatusLabel(string text, Color color)
        {
            return new ToolStripStatusLabel(text) { ForeColor = color, Padding = new Padding(8, 0, 8, 0) };
        }

        /// <summary>
        /// Draws one icon-font character centred in a 26x26 bitmap. The newer icon font is used
        /// when it is installed and the older one otherwise. The caller owns the returned bitmap.
        /// </summary>
        static Image Glyph(string glyph, Color color)
        {
            var bmp = new Bitmap(26, 26);
            string family = FontFamilyExists("Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";
            using (var g = Graphics.FromImage(bmp))
            using (var f = new Font(family, 19F, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(color))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(glyph, f, b, new RectangleF(0, 0, 26, 26), sf);
            }
            return bmp;
        }

        /// <summary>
        /// Scans every installed family, comparing names exactly and with case. It runs once per
        /// tool button.
        /// </summary>
        static bool FontFamilyExists(string name)
        {
            foreach (var f in FontFamily.Families) if (f.Name == name) return true;
            return false;
        }

        /// <summary>
        /// Acts only in the main window, and only once the browser core exists. It is called after
        /// navigations, after RunJob jobs, when full screen is left and by the on-air timer.
        /// </summary>
        async void UpdateChrome()
        {
            if (isMain && web.CoreWebView2 != null)
            {
                string url = web.CoreWebView2.Source ?? "";
                // Any address containing "/login" counts as the sign-in page. There the tool bar
                // is hidden and UpdateDock(false) hides the dock.
                bool login = url.Contains("/login");
                tools.Visible = !login && !fullScreen;
                UpdateDock(!login);
                foreach (ToolStripItem it in tools.Items)
                    if (it is ToolStripButton b && b.Tag is string route)
                        b.Checked = url.StartsWith(Base + route);
                string title = web.CoreWebView2.DocumentTitle ?? "";
                // Keeps the part of the title before the first middle dot, so "On-Air · X" shows
                // as "On-Air".
                stPage.Text = login ? "Please sign in" : title.Split('·')[0].Trim();
                try
                {
                    // Returns "user|role|count" from the body's data attributes and the number of
                    // elements with both the np-item and is-live classes, or "||0" when there is
                    // no body.
                    string info = await web.CoreWebView2.ExecuteScriptAsync(
                        "(document.body?(document.body.dataset.user||'')+'|'+(document.body.dataset.role||'')+'|'+document.querySelectorAll('.np-item.is-live').length:'||0')");
                    // ExecuteScriptAsync returns JSON, so the string arrives wrapped in quotes,
                    // which are removed here. Example: "u|r|2" shows "☺  u  (r)" and, on an /onair
                    // page, "●  ON AIR: 2 item(s)".
                    string[] parts = (info ?? "").Trim('"').Split('|');
                    stUser.Text = parts.Length > 0 && parts[0] != "" ? "☺  " + parts[0] + (parts.Length > 1 && parts[1] != "" ? "  (" + parts[1] + ")" : "") : "";
                    int onAir = 0; if (parts.Length > 2) int.TryParse(parts[2], out onAir);
                    stAir.Text = url.Contains("/onair") ? (onAir > 0 ? "●  ON AIR: " + onAir + " item(s)" : "○  Nothing on air") : "";
                    // The colour follows the count on every page, but off /onair pages the label
                    // text is empty.
                    stAir.ForeColor = onAir > 0 ? Color.FromArgb(255, 99, 99) : Color.FromArgb(184, 184, 184);
                }
                catch { }
            }
        }

        void SetTheme(string t)
        {
            Js("window.NP&&NP.setTheme('" + t + "');");              // current page in this window
            if (quick != null && quick.CoreWebView2 != null)         // the one-click panel remembers it too
                quick.CoreWebView2.ExecuteScriptAsync("try{localStorage.setItem('np-theme','" + t + "')}catch(e){}");
        }

        /// <summary>
        /// Rounds to one decimal, then clamps to 0.6–2.0, so 2.1 becomes 2.0. In the main window
        /// the resulting ZoomFactorChanged event stores the value through SaveZoom.
        /// </summary>
        void SetZoom(double z)
        {
            z = Math.Max(0.6, Math.Min(2.0, Math.Round(z, 1)));
            web.ZoomFactor = z;
        }

        /// <summary>
        /// The invariant culture and the "0.0" format store 1.2 as "1.2" on every locale, so Ready
        /// can parse it back the same way.
        /// </summary>
        void SaveZoom(object sender, EventArgs e)
        {
            Launcher.SetSetting("zoom", web.ZoomFactor.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        }

        // ---------- navigation ----------

        void Go(string route)
        {
            // Does nothing until Ready has attached the browser core.
            if (web.CoreWebView2 != null)
                web.CoreWebView2.Navigate(Base + route);
        }

        /// <summary>
        /// Fire-and-forget: the script result is ignored, and nothing runs before the core exists.
        /// </summary>
        void Js(string script)
        {
            if (web.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Opens an output window only from the main window, and only when no output window is
        /// open.
        /// </summary>
        public void EnsureOutput()
        {
            if (isMain && outputs.Count == 0) OpenOutput();
        }

        /// <summary>
        /// Opens a new output window on every call, even when others already exist. On close, the
        /// window leaves the list and stops a recording taken from it.
        /// </summary>
        void OpenOutput()
        {
            var w = new AppWindow(Base + "dashboard/output", false);
            outputs.Add(w);
            w.FormClosed += (s, e) =>
            {
                outputs.Remove(w);
                // Compares the recorder's source with this window's browser, so closing a window
                // that is not being recorded leaves the recording running. A stopped recording
                // gives the menu entry back its start wording.
                if (Recorder.Running && Recorder.Source == w.web) { Recorder.Stop(); recItem.Text = StartRecordingText; }
            };
            w.Show();
        }

        /// <summary>
        /// Every exception is caught here because an async void method has no caller. On failure it
        /// reports the error, calls Launcher.OpenAppWindow with the web server's port and closes this window.
        /// </summary>
        async void Init(string url)
        {
            try
            {
                await Ready();
                web.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open the Control Room window:\n" + ex.Message, "BrariVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Launcher.OpenAppWindow(Launcher.WebPort);
                Close();
            }
        }

        // ---------- WebView2 prepared once, shared ----------

        static async Task<CoreWebView2Environment> Env()
        {
            if (env == null)
            {
                var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --renderer-process-limit=8");
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Launcher.DataDir, "webview"), options);
            }
            return env;
        }

        /// <summary>
        /// Must complete before web.CoreWebView2 is used; Init and OnNewWindow await it. It
        /// attaches the core, applies the settings, restores the zoom in the main window and wires
        /// every event handler.
        /// </summary>
        async Task Ready()
        {
            await web.EnsureCoreWebView2Async(await Env());

            var core = web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.UserAgent = core.Settings.UserAgent + " NewsPlayoutDesktop/1.9.0";

            core.DocumentTitleChanged += (s, e) =>
            {
                string page = string.IsNullOrEmpty(core.DocumentTitle) ? "" : core.DocumentTitle.Split('·')[0].Trim();
                Text = isMain ? "BrariVio - News Playout" + (page == "" ? "" : "   |   " + page)
                              : "BrariVio - Program Output";
            };
            // Holds the last navigation to one of the app's own pages. When a later navigation
            // fails with a connection-type error, ShowOffline shows a waiting page that refreshes
            // back to this address. The waiting page's own address does not start with Base, so it
            // leaves lastUrl unchanged for the retry.
            string lastUrl = null;
            core.NavigationStarting += (s, e) => { if (e.Uri.StartsWith(Base, StringComparison.OrdinalIgnoreCase)) lastUrl = e.Uri; };
            core.NavigationCompleted += (s, e) =>
            {
                if (!e.IsSuccess && lastUrl != null &&
                    (e.WebErrorStatus == CoreWebView2WebErrorStatus.CannotConnect ||
                     e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted ||
                     e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionReset ||
                     e.WebErrorStatus == CoreWebView2WebErrorStatus.ServerUnreachable ||
                     e.WebErrorStatus == CoreWebView2WebErrorStatus.Timeout))
                    ShowOffline(lastUrl);
            };

            // The stored zoom is clamped like in SetZoom but not rounded. The save handler is
            // attached only after the restored value is set.
            if (isMain)
            {
                double z;
                if (double.TryParse(Launcher.GetSetting("zoom", "1"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
                    web.ZoomFactor = Math.Max(0.6, Math.Min(2.0, z));
                web.ZoomFactorChanged += SaveZoom;
            }
            // Runs alongside the offline handler above. Both are attached to NavigationCompleted.
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindow;
            core.WebMessageReceived += OnWebMessage;
            // When a page element enters or leaves full screen, the whole window follows it.
            core.ContainsFullScreenElementChanged += (s, e) => SetFullScreen(core.ContainsFullScreenElement);
            core.NavigationStarting += OnNavigationStarting;
            // Every two seconds, while the page is under /onair, the chrome is refreshed so the
            // on-air count stays current without a navigation.
            if (isMain)
            {
                var t = new Timer { Interval = 2000 };
                t.Tick += (s, e) => { if ((core.Source ?? "").Contains("/onair")) UpdateChrome(); };
                t.Start();
            }
        }

        /// <summary>
        /// Refreshes the chrome, then, once the dock has started loading, reloads the one-click
        /// panel after every navigation of this window. In output windows quick is null, so only
        /// the refresh runs.
        /// </summary>
        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            UpdateChrome();
            if (quick != null && quick.CoreWebView2 != null && dockLoaded) quick.CoreWebView2.Reload();
        }

        /// <summary>
        /// Handles the page's "np:open-output" message. Only the main window acts on it, and only
        /// when no output window is open; messages that are not strings are ignored.
        /// </summary>
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string m = null;
            try { m = e.TryGetWebMessageAsString(); } catch { }
            if (m == "np:open-output")
            {
                if (!e.Source.StartsWith(Base, StringComparison.OrdinalIgnoreCase)) return; // only our own pages
                if (isMain && outputs.Count == 0) OpenOutput();
            }
        }

        /// <summary>
        /// The app's own pages, about: and data: addresses load in place. Anything else is
        /// cancelled and passed to OpenExternal, which drops everything except http and https, so
        /// other schemes open nothing.
        /// </summary>
        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWith(Base, StringComparison.OrdinalIgnoreCase) ||
                e.Uri.StartsWith("about:") || e.Uri.StartsWith("data:"))
                return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        }

        /// <summary>Opens an outside web link in the default browser; other kinds of address are not handed to the shell.</summary>
        static void OpenExternal(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                return;
            try { Launcher.ShellOpen(u.AbsoluteUri); } catch { }
        }

        /// <summary>
        /// The deferral keeps the request pending while the new window's core is created. Outside
        /// links are refused here and passed to OpenExternal. Own-page links open in a new bare
        /// window whose core is handed back as NewWindow. It was built with a null url, so it has
        /// not navigated, which NewWindow requires. These windows are not added to outputs.
        /// </summary>
        async void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var deferral = e.GetDeferral();
            try
            {
                if (!e.Uri.StartsWith(Base, StringComparison.OrdinalIgnoreCase))
                {
                    e.Handled = true;
                    OpenExternal(e.Uri);
                    return;
                }
                var w = new AppWindow(null, false);
                w.Show();
                await w.Ready();
                e.NewWindow = w.web.CoreWebView2;
                e.Handled = true;
            }
            finally { deferral.Complete(); }
        }

        void ShowOffline(string url)
        {
            // The address is HTML-encoded and its apostrophes are escaped because it goes inside a
            // single-quoted attribute. The meta refresh retries it after three seconds.
            string u = WebUtility.HtmlEncode(url).Replace("'", "&#39;");
            web.CoreWebView2.NavigateToString(
                "<!doctype html><html><head><meta charset='utf-8'><meta http-equiv='refresh' content='3;url=" + u + "'>" +
                "<style>body{margin:0;height:100vh;display:grid;place-items:center;background:#1e2023;color:#e4e6e9;font:15px 'Segoe UI',sans-serif;text-align:center}.s{width:42px;height:42px;margin:0 auto 18px;border:4px solid #363a40;border-top-color:#2f9e57;border-radius:50%;animation:r .8s linear infinite}@keyframes r{to{transform:rotate(360deg)}}small{color:#9aa6ba}</style></head>" +
                "<body><div><div class='s'></div><b>Connecting to the playout server...</b><br><small>This usually takes a few seconds. The page will open by itself.</small></div></body></html>");
        }

        // ---------- window modes ----------

        void SetFullScreen(bool on)
        {
            // Repeated calls with the same state do nothing. In the main window the strips are
            // hidden while in full screen, and on leaving it the dock returns only if it has
            // loaded.
            if (on == fullScreen) return;
            fullScreen = on;
            if (isMain)
            {
                menu.Visible = status.Visible = !on;
                tools.Visible = !on;
                if (dock != null) dock.Visible = !on && dockLoaded;
                if (!on) UpdateChrome();
            }
            if (on)
            {
                prevState = WindowState;
                prevBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                // Set to Normal first because a maximized window keeps its maximized size and
                // would ignore the new bounds.
                WindowState = FormWindowState.Normal;
                // Covers the whole monitor that holds most of the window. Output windows are also
                // kept on top of other windows.
                Bounds = Screen.FromControl(this).Bounds;
                TopMost = !isMain;
            }
            else
            {
                TopMost = false;
                FormBorderStyle = prevBorder;
                WindowState = prevState;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Applies only when the user closes an output window. The streaming state is read over
            // HTTP with a 3000 timeout. If the request fails or the reply lacks the exact text
            // "program":true, the window closes without asking.
            if (!isMain && e.CloseReason == CloseReason.UserClosing)
            {
                bool program = false;
                try { program = Launcher.HttpGet("http://127.0.0.1:" + Launcher.WebPort + "/api/streaming", 3000).Contains("\"program\":true"); } catch { }
                if (program && MessageBox.Show(this, "This window is being streamed live (Go Live with graphics).\n\nClosing it stops the picture on your live stream. Close anyway?",
                    "Program Output", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            base.OnFormClosing(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Reached both through KeyPreview and from the browser's KeyDown. F11 always toggles
            // full screen, Esc only exits it, F5 reloads once the core exists, and F2/F3 act only
            // in the main window. The base handler runs in every case.
            if (e.KeyCode == Keys.F11)
            {
                SetFullScreen(!fullScreen);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && fullScreen)
            {
                SetFullScreen(false);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F5 && web.CoreWebView2 != null)
            {
                web.CoreWebView2.Reload();
                e.Handled = true;
            }
            else if (isMain && e.KeyCode == Keys.F2) { Go("onair"); e.Handled = true; }
            else if (isMain && e.KeyCode == Keys.F3) { OpenOutput(); e.Handled = true; }
            base.OnKeyDown(e);
        }
    }
}
