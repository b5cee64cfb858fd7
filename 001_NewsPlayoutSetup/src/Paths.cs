/*
 * Holds values shared by the installer and the uninstaller: a lazily loaded logo image from an
 * embedded resource, the per-user uninstall registry key, and the default install folder under
 * LocalAppData\Programs\NewsPlayout.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;

namespace NewsPlayoutSetup
{
    static class Brand
    {
        private static Image logo;
        public static Image Logo
        {
            get
            {
                // When the resource is absent, logo stays null and the lookup is repeated on every
                // access, and the side-panel painter skips drawing in that case.
                if (logo == null)
                {
                    var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("brand-logo.png");
                    if (st != null) logo = Image.FromStream(st);
                }
                return logo;
            }
        }
    }

    static class Paths
    {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NewsPlayout";

        public static string InstallDir
        {
            get
            {
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localApp, "Programs", "NewsPlayout");
            }
        }
    }
}
