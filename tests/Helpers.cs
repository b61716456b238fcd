using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace UpsMonitor.Tests;

/// <summary>A mail sink on 127.0.0.1: answers SMTP as a server that takes everything and keeps the lines.</summary>
public sealed class SmtpSink : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<string> _lines = new();

    public SmtpSink()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
    public string[] Subjects => Lines.Where(l => l.StartsWith("Subject: ")).Select(l => l.Substring(9)).ToArray();

    public void Dispose() => _listener.Stop();

    private void Serve()
    {
        try
        {
            while (true)
            {
                using var client = _listener.AcceptTcpClient();
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 sink");
                bool data = false;
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (_lines) _lines.Add(line);
                    if (data)
                    {
                        if (line == ".") { data = false; writer.WriteLine("250 queued"); }
                        continue;
                    }
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    writer.WriteLine(verb == "DATA" ? "354 go on" : verb == "QUIT" ? "221 bye" : "250 ok");
                    data = verb == "DATA";
                    if (verb == "QUIT") break;
                }
            }
        }
        catch { } // the listener was stopped
    }
}

/// <summary>The program's exe started as a user starts it, with its own HOME (settings, database, registry).</summary>
public static class Child
{
    public static readonly string ExePath = Path.Combine(App.Root, "src/bin/Debug/net48/IDEAL PowerLink.Gui.exe");
    private static string? _installed;

    public static string NewHome(string name, string? settingsJson = null)
    {
        var home = Path.Combine(App.StubDir, name);
        if (Directory.Exists(home)) Directory.Delete(home, true);
        var config = Path.Combine(home, ".config/ELNENORPowerLink");
        Directory.CreateDirectory(config);
        if (settingsJson != null) File.WriteAllText(Path.Combine(config, "settings.json"), settingsJson);
        return home;
    }

    public static Process Start(string exe, string home, string args)
    {
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        return Process.Start(psi)!;
    }

    public static void Stop(Process p)
    {
        try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { }
        p.Dispose();
    }

    /// <summary>Runs an install, update or uninstall hook and waits for it to end.</summary>
    public static void Hook(string exe, string home, string args)
    {
        var p = Start(exe, home, args);
        try { Assert.True(p.WaitForExit(30000), args + " did not end"); Assert.Equal(0, p.ExitCode); }
        finally { Stop(p); }
    }

    /// <summary>A copy laid out as the installer leaves it: root/Update.exe and root/app-1.0.0/exe.</summary>
    public static string Installed()
    {
        if (_installed != null) return _installed;
        var root = Path.Combine(App.StubDir, "installed");
        var dir = Path.Combine(root, "app-1.0.0");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(ExePath)!).Where(f => !f.EndsWith(".dylib") && !f.EndsWith(".pdb")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        File.WriteAllText(Path.Combine(root, "Update.exe"), "");
        return _installed = Path.Combine(dir, Path.GetFileName(ExePath));
    }

    /// <summary>Waits until the program under this HOME has logged the event.</summary>
    public static void WaitForEvent(string home, string message, int seconds)
    {
        var db = Path.Combine(home, ".config/IDEALPowerLink/upsdata.db");
        var end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (File.Exists(db))
                {
                    using var log = new DataLogger(db);
                    if (log.QueryEvents(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), 100).Any(e => e.Message == message)) return;
                }
            }
            catch (Exception) { } // the program is still creating the file
            if (DateTime.Now > end) Assert.Fail($"no event \"{message}\" within {seconds} s");
            Thread.Sleep(500);
        }
    }

    /// <summary>The Run value for start at boot in the registry Mono keeps under this HOME, or null.</summary>
    public static string? RunValue(string home)
    {
        var dir = Path.Combine(home, ".mono/registry/CurrentUser");
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText).FirstOrDefault(t => t.Contains("ELNENORPowerLink"))
            : null;
    }

    /// <summary>Top-level X windows with the program's title (xdotool).</summary>
    public static string[] Windows(bool visibleOnly)
    {
        var psi = new ProcessStartInfo("xdotool", $"search {(visibleOnly ? "--onlyvisible " : "")}--name \"^IDEAL PowerLink$\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
