using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using NewsPlayout;
using Xunit;

namespace NewsPlayout.Tests
{
    public class ServerTests : TempInstall
    {
        /// <summary>A temporary install folder holding the bundled servers of NewsPlayout's build output.</summary>
        public ServerTests()
        {
            string build = Path.GetFullPath(Path.Combine(oldRoot, "..", "..", "..", "002_NewsPlayout", "bin", "Debug"));
            foreach (string f in Directory.GetFiles(Path.Combine(build, "mariadb"), "*", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Path.Combine(build, "apache"), "*", SearchOption.AllDirectories)))
            {
                string to = root + f.Substring(build.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        }

        public override void Dispose()
        {
            Launcher.StopServers();
            base.Dispose();
        }

        static bool Answers(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        [Fact]
        public void ServersStartServePagesAndStop()
        {
            Launcher.StartServers();
            Assert.True(File.Exists(Path.Combine(root, "data", "db.secret")));
            Assert.True(Answers(3399));
            Assert.Contains("<title>Dashboard", Launcher.HttpGet(Launcher.AppBase + "dashboard", 5000));
            Assert.Contains("\"program\":false", Launcher.HttpGet(Launcher.AppBase + "api/streaming", 5000));
            Launcher.StopServers();
            Assert.False(Answers(3399));
            Assert.False(Answers(8899));
            // The second start keeps the first run's password and data folder.
            string secret = File.ReadAllText(Path.Combine(root, "data", "db.secret"));
            Launcher.StartServers();
            Assert.Equal(secret, File.ReadAllText(Path.Combine(root, "data", "db.secret")));
            Assert.True(Answers(8899));
        }
    }
}
