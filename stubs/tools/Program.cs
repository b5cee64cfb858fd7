/*
 * STAND-IN, not the real programs. One small exe that the build copies under the name of each
 * bundled Windows program it stands for and that acts on its own file name:
 *   mariadb\bin\mysqld.exe, mysqladmin.exe, mysqldump.exe, mysql.exe, mysql_install_db.exe
 *       hand on to Debian's mariadb-server tools with the same meaning of their arguments;
 *   apache\bin\httpd.exe   a plain stand-in of the web app (Apache, PHP and app\ cannot be had);
 *   ffmpeg\ffmpeg.exe      hands on to Debian's ffmpeg, gdigrab of the desktop becoming x11grab;
 *   cmd.exe, explorer.exe, xdg-open   Windows' shell programs and the default browser / viewer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

static class StubTools
{
    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        switch (Path.GetFileNameWithoutExtension(self).ToLowerInvariant())
        {
            case "mysqld": return Mysqld(args);
            case "mysql_install_db": return InstallDb(args);
            case "mysqladmin": return Run("mariadb-admin", args);
            case "mysqldump": return Run("mariadb-dump", args);
            case "mysql": return Run("mariadb", args);
            case "httpd": return Httpd(args, Path.Combine(Path.GetDirectoryName(self), "latest-version.txt"));
            case "ffmpeg": return Ffmpeg(args);
            case "cmd": return Cmd(args);
            case "explorer": return Explorer(args);
            case "xdg-open": return Open(args);
        }
        Console.Error.WriteLine("unknown stand-in: " + self);
        return 1;
    }

    static string Quote(string a) { return "'" + a.Replace("'", "'\\''") + "'"; }

    /// <summary>Runs a Debian program with the given arguments, sharing this process's standard streams.</summary>
    static int Run(string exe, IEnumerable<string> args, string stdin = null)
    {
        var psi = new ProcessStartInfo("/bin/sh", "-c " + Quote("exec " + exe + " " + string.Join(" ", args.Select(Quote))))
        { UseShellExecute = false, RedirectStandardInput = stdin != null };
        using (var p = Process.Start(psi))
        {
            if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static string Option(string[] args, string name)
    {
        var a = args.FirstOrDefault(x => x.StartsWith(name + "="));
        return a == null ? null : a.Substring(name.Length + 1);
    }

    static IEnumerable<string> AsUser()
    {
        return Environment.UserName == "root" ? new[] { "--user=root" } : new string[0];
    }

    // ---------- MariaDB ----------

    static int Mysqld(string[] args)
    {
        string data = Option(args, "--datadir") ?? ".";
        return Run("/usr/sbin/mariadbd", new[] { "--no-defaults" }.Concat(args).Concat(AsUser())
            .Concat(new[] { "--socket=" + Path.Combine(Path.GetFullPath(data), "mysqld.sock") }));
    }

    /// <summary>--datadir, --password and --port as the Windows tool takes them: a new data folder whose root account has the password.</summary>
    static int InstallDb(string[] args)
    {
        string data = Path.GetFullPath(Option(args, "--datadir"));
        string pw = (Option(args, "--password") ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        int rc = Run("mariadb-install-db", new[] { "--no-defaults", "--datadir=" + data, "--auth-root-authentication-method=normal", "--skip-test-db" }.Concat(AsUser()));
        if (rc != 0) return rc;
        return Run("/usr/sbin/mariadbd", new[] { "--no-defaults", "--bootstrap", "--datadir=" + data }.Concat(AsUser()),
            "FLUSH PRIVILEGES;\nALTER USER 'root'@'localhost' IDENTIFIED BY '" + pw + "';\n" +
            "CREATE USER IF NOT EXISTS 'root'@'127.0.0.1';\nALTER USER 'root'@'127.0.0.1' IDENTIFIED BY '" + pw + "';\nGRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;\n");
    }

    // ---------- web app ----------

    static volatile bool program;

    /// <summary>-C "Listen [address:]port": serves every route as a page with a title, login, api/streaming and api/version.</summary>
    static int Httpd(string[] args, string versionFile)
    {
        string listen = "127.0.0.1:8899";
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-C" && args[i + 1].StartsWith("Listen ")) listen = args[i + 1].Substring(7).Trim();
        var http = new HttpListener();
        http.Prefixes.Add("http://" + (listen.Contains(":") ? listen : "*:" + listen) + "/");
        http.Start();
        Console.WriteLine("httpd stand-in listening on " + listen);
        while (true)
        {
            var c = http.GetContext();
            string route = c.Request.Url.AbsolutePath.Trim('/'), type = "text/html", body;
            if (route == "api/streaming")
            {
                string set = c.Request.QueryString["program"];
                if (set != null) program = set == "true";
                body = "{\"program\":" + (program ? "true" : "false") + "}"; type = "application/json";
            }
            else if (route == "api/version")
            {
                body = "{\"version\":\"" + File.ReadAllText(versionFile).Trim() + "\"}"; type = "application/json";
            }
            else
            {
                if (route == "") route = "dashboard";
                string title = route == "login" ? "Sign in" : string.Join(" ", route.Split('/').Select(w => w.Length == 0 ? w : char.ToUpper(w[0]) + w.Substring(1)));
                body = "<!doctype html><html><head><meta charset='utf-8'><title>" + WebUtility.HtmlEncode(title) + " \u00b7 BrariVio</title></head>" +
                    "<body><h1>" + WebUtility.HtmlEncode(title) + "</h1><p>Stand-in of the web app: route /" + WebUtility.HtmlEncode(route) + "</p></body></html>";
            }
            byte[] b = Encoding.UTF8.GetBytes(body);
            c.Response.ContentType = type + "; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    // ---------- ffmpeg ----------

    /// <summary>-f gdigrab ... -offset_x X -offset_y Y ... -i desktop becomes -f x11grab ... -i $DISPLAY+X,Y.</summary>
    static int Ffmpeg(string[] args)
    {
        var list = args.ToList();
        string x = "0", y = "0";
        int i;
        if ((i = list.IndexOf("-offset_x")) >= 0) { x = list[i + 1]; list.RemoveRange(i, 2); }
        if ((i = list.IndexOf("-offset_y")) >= 0) { y = list[i + 1]; list.RemoveRange(i, 2); }
        if ((i = list.IndexOf("gdigrab")) > 0 && list[i - 1] == "-f") list[i] = "x11grab";
        if ((i = list.IndexOf("desktop")) > 0 && list[i - 1] == "-i") list[i] = (Environment.GetEnvironmentVariable("DISPLAY") ?? ":0") + "+" + x + "," + y;
        return Run("ffmpeg", list);
    }

    // ---------- Windows shell ----------

    /// <summary>cmd.exe /c with commands joined by &amp;: ping -n N (waits N-1 seconds) and start "" "program".</summary>
    static int Cmd(string[] args)
    {
        if (args.Length == 0 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase)) { Console.Error.WriteLine("cmd stand-in: only /c"); return 1; }
        var cmd = new List<string>();
        foreach (string a in args.Skip(1).Concat(new[] { "&" }))
        {
            if (a != "&") { if (!a.StartsWith(">")) cmd.Add(a); continue; }
            if (cmd.Count > 0 && cmd[0] == "ping")
            {
                int i = cmd.IndexOf("-n"), n;
                Thread.Sleep(1000 * Math.Max(0, (i >= 0 && int.TryParse(cmd[i + 1], out n) ? n : 4) - 1));
            }
            else if (cmd.Count > 1 && cmd[0] == "start")
            {
                string exe = cmd[cmd.Count > 2 ? 2 : 1];
                Process.Start(new ProcessStartInfo(exe, string.Join(" ", cmd.Skip(3).Select(s => "\"" + s + "\""))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            }
            else if (cmd.Count > 0) { Console.Error.WriteLine("cmd stand-in: unknown command " + cmd[0]); return 1; }
            cmd.Clear();
        }
        return 0;
    }

    /// <summary>explorer.exe "folder": lists the folder.</summary>
    static int Explorer(string[] args)
    {
        string dir = string.Join(" ", args).Trim('"');
        Console.WriteLine("explorer stand-in: " + dir);
        foreach (var e in new DirectoryInfo(dir).GetFileSystemInfos().OrderBy(f => f.Name))
            Console.WriteLine("  " + e.Name + (e is DirectoryInfo ? "\\" : "  " + ((FileInfo)e).Length + " bytes"));
        return 0;
    }

    /// <summary>The default browser / document viewer: shows what a web address or file holds.</summary>
    static int Open(string[] args)
    {
        string target = string.Join(" ", args);
        if (target.StartsWith("http://") || target.StartsWith("https://"))
        {
            string page = new WebClient().DownloadString(target);
            int a = page.IndexOf("<title>"), b = page.IndexOf("</title>");
            Console.WriteLine("browser stand-in: " + target + "  " + (a >= 0 && b > a ? WebUtility.HtmlDecode(page.Substring(a + 7, b - a - 7)) : ""));
        }
        else Console.WriteLine("viewer stand-in: " + target + "  " + new FileInfo(target).Length + " bytes");
        return 0;
    }
}
