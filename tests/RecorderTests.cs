/*
 * Checks that Recorder refuses a window that is too small and records a usable one with the
 * ffmpeg.exe copied into the temporary install. A 300 by 170 form must raise the exact message,
 * while an AppWindow is recorded for two seconds. ffprobe then reads the first video stream's size
 * from the saved file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NewsPlayout;
using Xunit;

namespace NewsPlayout.Tests
{
    public class RecorderTests : TempInstall
    {
        [Fact]
        public void RecordsTheOutputWindowAndRefusesATooSmallOne()
        {
            Directory.CreateDirectory(Path.Combine(root, "ffmpeg"));
            File.Copy(Path.Combine(Build, "ffmpeg", "ffmpeg.exe"), Path.Combine(root, "ffmpeg", "ffmpeg.exe"));

            using (var small = new Form { ClientSize = new Size(300, 170) })
            {
                small.Show();
                // DoEvents lets the form be shown and sized before Start measures it.
                Application.DoEvents();
                Assert.Equal("The Program Output window is too small or minimised.", Assert.Throws<Exception>(() => Recorder.Start(small)).Message);
            }
            using (var output = new AppWindow(null, false))
            {
                output.Show();
                Application.DoEvents();
                Recorder.Start(output);
                Thread.Sleep(2000);
                string file = Recorder.Stop();
                try
                {
                    Assert.Equal(Recorder.Folder, Path.GetDirectoryName(file));
                    var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + file + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                    // Clearing bit 0 rounds each side down to even, as the video needs: an 801 by
                    // 601 client area expects "800,600".
                    Assert.Equal((output.ClientSize.Width & ~1) + "," + (output.ClientSize.Height & ~1), probe.StandardOutput.ReadToEnd().Trim());
                }
                finally { File.Delete(file); }
            }
        }
    }
}
