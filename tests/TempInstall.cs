using System;
using System.IO;
using NewsPlayout;
using Xunit;

namespace NewsPlayout.Tests
{
    /// <summary>Runs Launcher in a temporary install folder of the test's own; the tests that use it run one at a time.</summary>
    [Collection("Launcher")]
    public abstract class TempInstall : IDisposable
    {
        protected readonly string oldRoot = Launcher.Root;
        protected readonly string root = Path.Combine(Path.GetTempPath(), "np-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>NewsPlayout's build output: the install folder that the build makes.</summary>
        protected readonly string Build;

        protected TempInstall()
        {
            Build = Path.GetFullPath(Path.Combine(oldRoot, "..", "..", "..", "002_NewsPlayout", "bin", "Debug"));
            Directory.CreateDirectory(root);
            Launcher.Root = root;
        }

        public virtual void Dispose()
        {
            Launcher.Root = oldRoot;
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
