/*
 * Records a rectangle of the desktop to an MP4 file by running a bundled ffmpeg process with
 * gdigrab input and H.264 output. Start converts the given control's client area into physical
 * screen pixels, checks the encoder and the capture size, builds a timestamped file path and
 * launches ffmpeg with its streams redirected. Stop asks that process to quit through its standard
 * input, waits for it, and returns the last file path. The static fields hold the one running
 * process, so Start and Stop are meant to be called in pairs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NewsPlayout
{
    /// <summary>
    /// Screen-grab recorder. Records the Program Output window's CLIENT area (the exact
    /// video frame) using bundled ffmpeg's gdigrab; video-only, mouse cursor off.
    /// </summary>
    internal static class Recorder
    {
        /// <summary>
        /// The running ffmpeg process; null before the first Start and after Stop, which Running
        /// and Stop both check.
        /// </summary>
        private static Process ff;
        /// <summary>
        /// Path of the latest recording; Stop does not clear it, so it still names the last file
        /// after recording ends.
        /// </summary>
        public static string File;
        public static Control Source;

        /// <summary>
        /// Returns nonzero on failure, which PhysicalBounds treats as "use the plain window
        /// rectangle".
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT rect, int size);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// False both when nothing was started and when ffmpeg has already exited on its own.
        /// </summary>
        public static bool Running { get { return ff != null && !ff.HasExited; } }

        /// <summary>
        /// Recomputed on each read under the user's Videos folder; Start creates it if needed.
        /// </summary>
        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    "Planet News Recordings");
            }
        }

        // Physical-pixel bounds of the control's client area: the client origin/size is converted
        // into screen space and scaled by the DWM frame-to-window ratio.
        private static Rectangle PhysicalBounds(Control c)
        {
            var f = c.FindForm();
            RECT logical, extended;
            GetWindowRect(f.Handle, out logical);
            // On failure both rectangles are equal, so the scale factors below become 1 and no
            // scaling happens.
            if (DwmGetWindowAttribute(f.Handle, 9 /*EXTENDED_FRAME_BOUNDS*/, out extended, Marshal.SizeOf(typeof(RECT))) != 0)
                extended = logical;

            // Scale factor from logical to physical pixels; Math.Max avoids dividing by zero for a
            // zero-width window.
            double scaleX = (double)(extended.Right - extended.Left) / Math.Max(1, logical.Right - logical.Left);
            double scaleY = (double)(extended.Bottom - extended.Top) / Math.Max(1, logical.Bottom - logical.Top);

            Rectangle screen = c.RectangleToScreen(c.ClientRectangle);
            // Example: ratio 1.25, client left 8 px from the window's left, gives extended.Left +
            // 10; a client width of 801 gives 1001.25, rounded to 1001, then masked to 1000.
            int x = extended.Left + (int)Math.Round((screen.Left - logical.Left) * scaleX);
            int y = extended.Top + (int)Math.Round((screen.Top - logical.Top) * scaleY);
            int w = (int)Math.Round(screen.Width * scaleX) & ~1;     // H.264 needs even dimensions
            int h = (int)Math.Round(screen.Height * scaleY) & ~1;

            return new Rectangle(x, y, w, h);
        }

        public static void Start(Control source)
        {
            string exe = Path.Combine(Launcher.Root, "ffmpeg", "ffmpeg.exe");
            if (!System.IO.File.Exists(exe)) throw new Exception("ffmpeg is not included in this installation.");

            Rectangle r = PhysicalBounds(source);
            // Rejects captures below 320x180 physical pixels, which also covers a minimised
            // window.
            if (r.Width < 320 || r.Height < 180) throw new Exception("The Program Output window is too small or minimised.");

            Directory.CreateDirectory(Folder);
            // The timestamp has one-second resolution.
            File = Path.Combine(Folder, "Program_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".mp4");

            // Offsets are desktop coordinates; faststart rewrites the file when ffmpeg finishes so
            // the index sits at the front.
            var psi = new ProcessStartInfo(exe,
                "-hide_banner -loglevel error -f gdigrab -framerate 25 -draw_mouse 0"
                + " -offset_x " + r.X + " -offset_y " + r.Y + " -video_size " + r.Width + "x" + r.Height
                + " -i desktop"
                + " -c:v libx264 -preset veryfast -crf 23 -pix_fmt yuv420p -movflags +faststart \"" + File + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Standard input is kept open so Stop can send the quit key.
            psi.RedirectStandardInput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;

            ff = Process.Start(psi);
            // Empty handlers with BeginErrorReadLine/BeginOutputReadLine keep draining both pipes
            // so ffmpeg cannot block on a full buffer.
            ff.ErrorDataReceived += delegate { };
            ff.OutputDataReceived += delegate { };
            ff.BeginErrorReadLine();
            ff.BeginOutputReadLine();
            Source = source;
            // Blocks the caller for 800 ms so an immediate capture failure is reported here
            // instead of later.
            System.Threading.Thread.Sleep(800);
            // Stop releases the exited process before the failure is reported.
            if (ff.HasExited) { Stop(); throw new Exception("ffmpeg stopped immediately (screen capture not available)."); }
        }

        public static string Stop()
        {
            if (ff != null)
            {
                try
                {
                    // "q" makes ffmpeg stop capturing and finish writing the file; Close sends it
                    // and releases the input pipe, which Dispose leaves open once it was used.
                    if (!ff.HasExited) { ff.StandardInput.Write("q"); ff.StandardInput.Close(); }
                    // Waits up to 15 seconds before forcing the process to end.
                    if (!ff.WaitForExit(15000)) ff.Kill();
                }
                catch { }
                // Runs even if the quit attempt threw, since the empty catch above swallows any
                // error; Dispose closes the process handle and its redirected pipes.
                ff.Dispose(); ff = null; Source = null;
            }
            return File;
        }
    }
}
