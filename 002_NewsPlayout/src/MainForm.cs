/*
 * The program's own form: a small window that shows the start, then stays hidden while the
 * program lives in the tray. It opens the control room (AppWindow) and opens it again from the
 * tray; closing the control room keeps the program running until Exit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NewsPlayout
{
    class MainForm : Form
    {
        public static MainForm Instance { get; private set; }

        readonly NotifyIcon tray;
        readonly Label state;
        AppWindow main;

        public MainForm()
        {
            Instance = this;
            Text = "BrariVio - News Playout";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(420, 120);
            BackColor = Color.FromArgb(30, 32, 35);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Starting BrariVio News Playout..." };
            Controls.Add(state);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Control Room", null, (s, e) => OpenControlRoom());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitNow());
            tray = new NotifyIcon { Text = "BrariVio - News Playout", Icon = Icon ?? SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (s, e) => OpenControlRoom();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            state.Text = "Starting the database and web servers...";
            new System.Threading.Thread(() =>
            {
                Exception error = null;
                try { Launcher.StartServers(); }
                catch (Exception ex) { error = ex; Launcher.Log(ex); }
                BeginInvoke(new Action(() =>
                {
                    if (error != null)
                    {
                        MessageBox.Show(this, "The servers could not start:\n" + error.Message, "BrariVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        ExitNow();
                    }
                    Hide();
                    OpenControlRoom();
                }));
                // The daily backup: checked now and every hour while the program runs.
                while (error == null)
                {
                    try { Launcher.DailyBackup(); } catch (Exception ex) { Launcher.Log(ex); }
                    System.Threading.Thread.Sleep(TimeSpan.FromHours(1));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Closing this form ends nothing: the program stays in the tray.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }

        /// <summary>Brings the control room to the front, or opens it again after it was closed.</summary>
        void OpenControlRoom()
        {
            if (!AppWindow.Available) { Launcher.OpenAppWindow(Launcher.WebPort); return; }
            if (main == null || main.IsDisposed)
            {
                main = new AppWindow(Launcher.AppBase + "dashboard", true);
                main.Show();
            }
            else
            {
                if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Maximized;
                main.Activate();
            }
        }

        /// <summary>Asks the web app for the newest version and tells whether this one (1.9.0) is current.</summary>
        public void CheckForUpdates(IWin32Window owner)
        {
            MessageBox.Show(owner, UpdateText(), "Check for Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        const string ThisVersion = "1.9.0";

        /// <summary>What the web app's api/version tells: this version is the newest, a newer one exists, or the check failed.</summary>
        internal static string UpdateText()
        {
            try
            {
                var m = System.Text.RegularExpressions.Regex.Match(Launcher.HttpGet(Launcher.AppBase + "api/version", 10000), "\"version\"\\s*:\\s*\"([0-9.]+)\"");
                if (!m.Success) throw new FormatException("The server did not name a version.");
                return new Version(m.Groups[1].Value) > new Version(ThisVersion)
                    ? "A newer version is available: " + m.Groups[1].Value + " (you have " + ThisVersion + ")."
                    : "You have the newest version (" + ThisVersion + ").";
            }
            catch (Exception ex)
            {
                Launcher.Log(ex);
                return "The check for updates failed:\n" + ex.Message;
            }
        }

        /// <summary>Stops a running recording and the servers, and ends the process.</summary>
        public void ExitNow()
        {
            if (Recorder.Running) Recorder.Stop();
            Launcher.StopServers();
            tray.Visible = false;
            tray.Dispose();
            Environment.Exit(0);
        }
    }
}
